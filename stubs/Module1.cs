// Stand-in for the native half of the mixed-mode assembly, which is not in the repo: the
// native heap, the std::string that std.NativeBlock holds, raise(2) and the licence server.
// This licence server always refuses: no key is made, checked or accepted.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

internal static unsafe class Module1
{
    /// <summary>The stop flag that RalveNo.OnStop sets before it raises SIGINT.</summary>
    public static bool bhg;

    /// <summary>Native allocations not yet freed: blocks and the texts they hold.</summary>
    internal static int allocations;

    private static TcpListener listener_;

    static Module1()
    {
        // The native half's exit cleanup: closes the server's socket, as SIGINT does.
        ModuleCleanup.ModuleUninitializer._ModuleUninitializer.AddHandler((source, arguments) => raise(2));
    }

    public static void* @new(ulong size)
    {
        allocations++;
        return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
    }

    public static void delete(void* block)
    {
        allocations--;
        Marshal.FreeHGlobal((IntPtr)block);
    }

    /// <summary>Constructs the std::string in the block from text.</summary>
    public static std.NativeBlock* Assign(std.NativeBlock* block, string text)
    {
        allocations++;
        *(IntPtr*)block = Marshal.StringToHGlobalAnsi(text);
        return block;
    }

    /// <summary>Releases the text the block holds, if it was built, and leaves the block empty.</summary>
    public static void cba(std.NativeBlock* block, bool built, ulong newSize)
    {
        if (built && *(IntPtr*)block != IntPtr.Zero)
        {
            allocations--;
            Marshal.FreeHGlobal(*(IntPtr*)block);
        }
        *(IntPtr*)block = IntPtr.Zero;
    }

    public static int raise(int signal)
    {
        // SIGINT closes the licence server's listening socket, so its accept loop ends.
        if (signal == 2 && listener_ != null)
        {
            listener_.Stop();
        }
        return 0;
    }

    /// <summary>Answers each connection on 127.0.0.1:port with a refusal, until stopped.</summary>
    public static int RunLicenseServer(uint licenseKey, std.NativeBlock* licenseFile, uint numLicenses, int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listener_ = listener;
        try
        {
            while (!bhg)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamWriter writer = new StreamWriter(client.GetStream()))
                {
                    writer.WriteLine("Licence refused: {0} licences, licence file {1}", numLicenses,
                        Marshal.PtrToStringAnsi(*(IntPtr*)licenseFile));
                }
            }
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            listener.Stop();
        }
        return 0;
    }
}
