namespace DormeTia.Update;

/// <summary>Local successful install receipt; not a security boundary over a hostile game-folder writer.</summary>
internal sealed record Receipt(long Sequence, string CatalogueVersion, string? ManifestHash = null);
