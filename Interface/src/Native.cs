/*
 * Defines the 24-byte message exchanged with the gateway, along with pointer helpers that zero,
 * fill and read it. It also wraps unmanaged heap allocation and the Kernel32 imports for file
 * handles, reads, writes and sleeping.
 */
using System;
using System.Runtime.InteropServices;

// 24 bytes between the Interface and the gateway; text is NUL-padded.
unsafe struct MessageGS
{
    public sbyte start;
    public sbyte type;
    public sbyte code;
    public sbyte status;
    /// <summary>
    /// Four one-byte fields put `value` at offset 4 and `text` at offsets 8–23, for 24 bytes in
    /// total.
    /// </summary>
    public uint value;
    public fixed sbyte text[16];
}

static unsafe class Native
{
    /// <summary>
    /// The standard Win32 access and creation values passed to `CreateFileW`.
    /// </summary>
    public const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, OPEN_EXISTING = 3;

    public static void* @new(uint size)
    {
        // Memory from `@new` must be freed with `delete`, because both go through the HGlobal
        // heap.
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void delete(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    public static MessageGS* InitMessage(MessageGS* m)
    {
        // Returns the same pointer it received, so a message can be zeroed and used in one
        // expression.
        ResetMessage(m);
        return m;
    }

    /// <summary>
    /// Replaces the whole struct with its default, which clears every field and the fixed text
    /// buffer.
    /// </summary>
    public static void ResetMessage(MessageGS* m)
    {
        *m = new MessageGS();
    }

    public static void SetMessageStart(MessageGS* m, sbyte start)
    {
        m->start = start;
    }

    public static char GetMessageType(MessageGS* m)
    {
        return (char)m->type;
    }

    public static char GetMessageCode(MessageGS* m)
    {
        return (char)m->code;
    }

    public static sbyte GetMessageStatus(MessageGS* m)
    {
        return m->status;
    }

    public static uint GetMessageValue(MessageGS* m)
    {
        return m->value;
    }

    public static string GetMessageText(MessageGS* m)
    {
        int n = 0;
        // Stops at the first NUL or after 16 bytes, so a full 16-byte text with no terminator is
        // still bounded; "PDV 3 sem resposta" comes back as "PDV 3 sem respos".
        while (n < 16 && m->text[n] != 0)
        {
            n++;
        }
        return new string(m->text, 0, n);
    }

    [DllImport("Kernel32")]
    public static extern void Sleep(uint dwMilliseconds);

    [DllImport("Kernel32")]
    public static extern bool CloseHandle(void* hObject);

    [DllImport("Kernel32")]
    public static extern void* CreateFileW(char* lpFileName, uint dwDesiredAccess, uint dwShareMode,
        void* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

    [DllImport("Kernel32")]
    public static extern bool ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead,
        uint* lpNumberOfBytesRead, void* lpOverlapped);

    [DllImport("Kernel32")]
    public static extern bool WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite,
        uint* lpNumberOfBytesWritten, void* lpOverlapped);
}
