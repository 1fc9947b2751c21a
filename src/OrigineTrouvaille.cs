namespace IxraTec;

/// <summary>
/// Where a discovered target came from: installation, disk scan or network.
/// </summary>
public enum OrigineTrouvaille
{
    Installation,
    Disque,
    Reseau
}
