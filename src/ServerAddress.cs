using System.Text.Json.Serialization;

namespace Blackout.Launcher;

/// <summary>
/// Where a server is reached: the game port players connect to and the Steam query port that
/// answers server queries.
/// </summary>
public sealed record ServerAddress(string Host, int GamePort, int QueryPort)
{
    /// <summary>The dedupe key everywhere: one entry per host and game port.</summary>
    [JsonIgnore] public string Key => $"{Host}:{GamePort}";

    [JsonIgnore] public bool IsValid => !string.IsNullOrWhiteSpace(Host) && GamePort is > 0 and <= 65535 && QueryPort is > 0 and <= 65535;

    /// <summary>
    /// A valid dotted quad outside the loopback, private, link-local, carrier-grade NAT,
    /// multicast and 0.x ranges.
    /// </summary>
    [JsonIgnore]
    public bool IsPublic
    {
        get
        {
            if (!IsValid || !IsDottedQuad(Host)) return false;
            var octets = Host.Split('.').Select(int.Parse).ToArray();
            return octets switch
            {
                [0 or 10 or 127, ..] => false,
                [100, >= 64 and <= 127, ..] => false,
                [169, 254, ..] => false,
                [172, >= 16 and <= 31, ..] => false,
                [192, 168, ..] => false,
                [>= 224 and <= 239, ..] => false,
                _ => true,
            };
        }
    }

    /// <summary>Exactly four dot-separated decimal numbers from 0 to 255.</summary>
    public static bool IsDottedQuad(string? text)
    {
        var parts = text?.Split('.');
        return parts is { Length: 4 } && parts.All(part => part.Length is > 0 and <= 3
            && part.All(char.IsAsciiDigit) && int.Parse(part) <= 255);
    }
}
