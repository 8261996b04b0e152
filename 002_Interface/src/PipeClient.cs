using System;

/// <summary>
/// Holds one pipe connection, with its state tracked by fConnected and its handle by hPipe.
/// </summary>
class PipeClient : IDisposable
{
    public unsafe PipeClient()
    {
        this.fConnected = 0;
        // -1 is the Win32 invalid-handle value, so the pipe reads as unopened until a connection
        // replaces it.
        this.hPipe = (void*)(-1);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.DestructorCore();
        }
    }

    public int isConnected()
    {
        return this.fConnected;
    }

    public unsafe void disconnect()
    {
        Module1.CloseHandle(hPipe);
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
    }
}
