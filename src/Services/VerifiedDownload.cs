/*
 * A record pairing a file path with a SHA-256 hex string.
 */
using System.Security.Cryptography;

namespace Blackout.Launcher.Services;

sealed record VerifiedDownload(string FilePath, string Sha256Hex);
