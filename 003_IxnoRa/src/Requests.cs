/// <summary>Any subset of the launcher options; a null field is left as it is.</summary>
public record OptionsReq(string? Resolution, bool? Maximized, int? MemoryLimitMb, bool? Windowed,
    bool? AntiMenuMusic);

/// <summary>An action on a social target, with the revision it was derived from.</summary>
public record SocialActReq(string Action, string Target, uint Revision);

/// <summary>A handle to add to the social list.</summary>
public record SocialAddReq(string Handle);

/// <summary>Launch the CW:O client: the realm targeted and an optional raw server field.</summary>
public record LaunchReq(string Realm, string? Server);
