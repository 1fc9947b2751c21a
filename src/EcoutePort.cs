/*
 * Opens the agent's TCP listening port and, when a port is already taken, finds which process
 * holds it. Ouvrir tries the candidate ports in order and returns the first one that starts. For
 * each refused port it calls QuiEcoute, which reads the system table of listening IPv4 TCP sockets
 * through iphlpapi to get the owning PID. NomDuProgramme then turns that PID into a process name
 * for the warning log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace IxraTec;

/// <summary>
/// Ouvre le port d'écoute et dit quel programme occupe un port déjà pris.
/// </summary>
public static class EcoutePort
{
    /// <summary>
    /// IPv4 address family, so only IPv4 listeners are found in the table.
    /// </summary>
    private const int AfInet = 2;
    /// <summary>
    /// Table class that returns listening sockets only, each with its owning PID.
    /// </summary>
    private const int TcpTableOwnerPidListener = 3;

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(nint table, ref int taille, bool trier,
                                                   int famille, int classe, uint reserve);

    /// <summary>
    /// Ouvre le premier port libre de la liste ; chaque port refusé est noté
    /// avec le programme qui le tient.
    /// </summary>
    public static (TcpListener, int) Ouvrir(IPAddress adresse, IReadOnlyList<int> ports)
    {
        // Kept so that the caller sees the real error of the last refused port.
        SocketException? derniere = null;
        foreach (int port in ports)
        {
            TcpListener ecoute = new(adresse, port);
            try
            {
                ecoute.Start();
                return (ecoute, port);
            }
            catch (SocketException ex)
            {
                derniere = ex;
                // The listener never started, but it is stopped anyway before moving on to the
                // next port.
                try { ecoute.Stop(); } catch { }
                string? occupant = QuiEcoute(port);
                Log.Warn($"Port {port} indisponible ({ex.SocketErrorCode})"
                         + (occupant is null ? "." : " : déjà pris par " + occupant + "."));
            }
        }
        // Reached only when every port failed; an empty list has no error to rethrow, so it throws
        // AddressAlreadyInUse.
        throw derniere ?? new SocketException((int)SocketError.AddressAlreadyInUse);
    }

    /// <summary>Le programme qui écoute sur ce port TCP, ou null.</summary>
    public static string? QuiEcoute(int port)
    {
        try
        {
            // When the second call fails, for example because the table outgrew the buffer, the
            // size is asked for again, at most three times, then null is returned.
            for (int essai = 0; essai < 3; essai++)
            {
                int taille = 0;
                // With a null buffer this call only writes the needed size into taille.
                GetExtendedTcpTable(IntPtr.Zero, ref taille, false, AfInet, TcpTableOwnerPidListener, 0);
                if (taille <= 0) return null;
                taille += 384;   // marge si la table grandit entre les deux appels
                nint table = Marshal.AllocHGlobal(taille);
                try
                {
                    if (GetExtendedTcpTable(table, ref taille, false, AfInet, TcpTableOwnerPidListener, 0) != 0) continue;
                    // The buffer starts with a 4-byte row count, followed by rows of 24 bytes.
                    int lignes = Marshal.ReadInt32(table);
                    for (int i = 0; i < lignes; i++)
                    {
                        nint ligne = table + 4 + i * 24;
                        // The local port is at offset 8, in network byte order in its low 16 bits.
                        int portReseau = Marshal.ReadInt32(ligne + 8);
                        // Swaps the two low bytes: port 8080 (0x1F90) is read as 0x901F and
                        // becomes 0x1F90 again.
                        if ((((portReseau & 0xFF) << 8) | ((portReseau >> 8) & 0xFF)) == port)
                        {
                            // The owning PID is the last field of the row, at offset 20.
                            int pid = Marshal.ReadInt32(ligne + 20);
                            return $"{NomDuProgramme(pid)} (PID {pid})";
                        }
                    }
                    return null;
                }
                finally
                {
                    Marshal.FreeHGlobal(table);
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the caller gets null.
            Log.Warn($"Programme occupant le port {port} introuvable ({ex.GetType().Name}).");
        }
        return null;
    }

    private static string NomDuProgramme(int pid)
    {
        try
        {
            using Process programme = Process.GetProcessById(pid);
            return "« " + programme.ProcessName + ".exe »";
        }
        catch
        {
            // The process may have exited or may refuse access, so a generic label is used.
            return "un programme";
        }
    }
}
