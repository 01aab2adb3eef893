namespace MELNOZO.Services;

/// <summary>Registered by the MELNOZO host; nothing calls a member of it yet.</summary>
public class ForgeService
{
}
