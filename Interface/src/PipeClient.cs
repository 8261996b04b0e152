/*
 * Wraps a Win32 named-pipe client handle. connect opens an existing pipe with CreateFileW and
 * records whether that worked. read and write move raw bytes through ReadFile and WriteFile. The
 * connected flag is what callers poll before using the pipe.
 */
using System;
using System.Runtime.InteropServices;

class PipeClient : IDisposable
{
    public unsafe PipeClient()
    {
        this.fConnected = 0;
        // -1 is the invalid handle value, the same value connect compares against to detect
        // failure.
        this.hPipe = (void*)(-1);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.DestructorCore();
        }
    }

    /// <summary>
    /// Returns 1 when the pipe is open, 0 otherwise.
    /// </summary>
    public unsafe int connect(string name, uint access)
    {
        // Kept for the life of the process, as a name literal would be.
        if (this.lpszPipename == null)
        {
            this.lpszPipename = (char*)Marshal.StringToHGlobalUni(name);
        }
        this.type = access;
        // OPEN_EXISTING fails unless the server has already created the pipe, so this returns 0
        // until then. The name used is always the one given on the first call.
        this.hPipe = Native.CreateFileW(this.lpszPipename, access, 0, null, Native.OPEN_EXISTING, 0, null);
        this.fConnected = this.hPipe != (void*)(-1) ? 1 : 0;
        return this.fConnected;
    }

    // Returns 0 or less when the pipe is closed or broken.
    public unsafe int read(MessageGS* m)
    {
        uint n = 0;
        // Reads at most one MessageGS worth of bytes straight into m and returns the count read.
        return Native.ReadFile(hPipe, m, (uint)sizeof(MessageGS), &n, null) ? (int)n : -1;
    }

    public unsafe int write(sbyte* buffer, uint length)
    {
        uint n = 0;
        return Native.WriteFile(hPipe, buffer, length, &n, null) ? (int)n : -1;
    }

    public int isConnected()
    {
        return this.fConnected;
    }

    public unsafe void disconnect()
    {
        Native.CloseHandle(hPipe);
        this.fConnected = 0;
    }


    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    int fConnected;
    uint type;
    unsafe void* hPipe;
    unsafe char* lpszPipename;

    private void DestructorCore()
    {
        // Closes the handle only when connected, so a client that was never opened is left alone.
        if (this.fConnected != 0)
            this.disconnect();
    }
}
