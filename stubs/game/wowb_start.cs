// Stand-in for the game client's WowB.exe entry. Files the launcher downloads carry no execute
// permission, and Mono runs a managed .exe as "mono". So this small managed WowB.exe marks the
// native stand-in native/WowB.exe (wowb.c) executable, starts it and waits for it: the running game
// is that native process, which Mono names "WowB", and this program ends when the game is closed.
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class WowBStart
{
    [DllImport("libc")]
    static extern int chmod(string path, uint mode);

    static int Main()
    {
        string native = Path.Combine(Path.GetDirectoryName(typeof(WowBStart).Assembly.Location), "native", "WowB.exe");
        chmod(native, 493);
        using (Process game = Process.Start(new ProcessStartInfo(native) { UseShellExecute = false }))
        {
            game.WaitForExit();
            return game.ExitCode;
        }
    }
}
