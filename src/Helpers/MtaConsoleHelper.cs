using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GarteRo.Helpers
{
    /// <summary>
    /// Helper class to manage interactions with the MTA:SA console
    /// by attaching to its process's console.
    /// </summary>
    public static class MtaConsoleHelper
    {
        /// <summary>
        /// Standard Win32 values for the stdin and stdout handles of the attached console.
        /// </summary>
        private const int STD_INPUT_HANDLE = -10;
        private const int STD_OUTPUT_HANDLE = -11;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WriteConsoleInput(
            IntPtr hConsoleInput,
            INPUT_RECORD[] lpBuffer,
            uint nLength,
            out uint lpNumberOfEventsWritten);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetConsoleScreenBufferInfo(
            IntPtr hConsoleOutput,
            out CONSOLE_SCREEN_BUFFER_INFO lpConsoleScreenBufferInfo);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ReadConsoleOutputCharacter(
            IntPtr hConsoleOutput,
            StringBuilder lpCharacter,
            uint nLength,
            COORD dwReadCoord,
            out uint lpNumberOfCharsRead);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern short VkKeyScan(char ch);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint uCode, uint uMapType);

        /// <summary>
        /// A process can attach to only one console at a time, so every attach, use and free pair
        /// runs under this lock.
        /// </summary>
        private static readonly object _consoleLock = new object();

        /// <summary>
        /// The last non-blank line returned, by which the row mark is found again once the
        /// buffer scrolls.
        /// </summary>
        private static string _lastLineRead = string.Empty;

        /// <summary>
        /// Reads the newly printed lines from the MTA:SA console screen buffer seamlessly.
        /// </summary>
        public static string ReadNewConsoleLines(uint processId, ref int lastReadRow)
        {
            lock (_consoleLock)
            {
                // Drops any console already attached, since AttachConsole fails while one is held.
                FreeConsole();
                if (!AttachConsole(processId))
                {
                    // The row counter is left unchanged, so the next call retries the same rows.
                    return string.Empty;
                }

                IntPtr hOut = GetStdHandle(STD_OUTPUT_HANDLE);
                var newLines = new StringBuilder();

                if (GetConsoleScreenBufferInfo(hOut, out var bufferInfo))
                {
                    short currentRow = bufferInfo.dwCursorPosition.Y;

                    // Once the buffer is full the cursor stays on its last row and the text
                    // scrolls up under the mark, so the mark moves to the row after the last line
                    // read; when that line has scrolled out, every row is new.
                    if (currentRow == bufferInfo.dwSize.Y - 1 && _lastLineRead.Length > 0)
                    {
                        int anchor = currentRow - 1;
                        while (anchor >= 0 && ReadRowText(hOut, bufferInfo.dwSize.X, anchor) != _lastLineRead) anchor--;
                        lastReadRow = anchor + 1;
                    }

                    // The cursor row is still being written, so it is read once the cursor has
                    // moved past it.
                    for (int row = lastReadRow; row < currentRow; row++)
                    {
                        var textBuffer = new StringBuilder(bufferInfo.dwSize.X);
                        var readCoord = new COORD { X = 0, Y = (short)row };

                        if (ReadConsoleOutputCharacter(hOut, textBuffer, (uint)bufferInfo.dwSize.X, readCoord, out _))
                        {
                            var cleanLine = new StringBuilder();
                            for (int i = 0; i < textBuffer.Length; i++)
                            {
                                char c = textBuffer[i];
                                // Filter out null bytes, control characters and the box-drawing and
                                // block characters (U+2500 to U+259F) that MTA may inject
                                if (c != '\0' && !char.IsControl(c) && (c < '\u2500' || c > '\u259F'))
                                {
                                    cleanLine.Append(c);
                                }
                            }

                            string line = cleanLine.ToString().TrimEnd();
                            
                            // Every row read lies above the cursor, so blank rows stay as empty
                            // lines and spacing is kept.
                            if (!string.IsNullOrEmpty(line) || row < currentRow) 
                            {
                                newLines.AppendLine(line);
                                if (line.Length > 0) _lastLineRead = line;
                            }
                        }
                    }

                    // If the buffer was cleared so the cursor moved up, nothing is read until it
                    // passes this mark again.
                    lastReadRow = currentRow; // Mark next line to read
                }

                FreeConsole();
                return newLines.ToString();
            }
        }

        /// <summary>
        /// Filters out extreme box-drawing or structural characters that sometimes bleed in from MTA logs.
        /// </summary>
        public static string CleanString(string input)
        {
            // Null comes back as empty; an empty string comes back as is.
            if (string.IsNullOrEmpty(input)) return input ?? string.Empty;
            
            var sb = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                // Uses the same filter as ReadNewConsoleLines so both paths yield the same text.
                if (c != '\0' && !char.IsControl(c) && (c < '\u2500' || c > '\u259F'))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// One row of the attached console, filtered and trimmed as ReadNewConsoleLines does.
        /// </summary>
        private static string ReadRowText(IntPtr hOut, short width, int row)
        {
            var textBuffer = new StringBuilder(width);
            if (!ReadConsoleOutputCharacter(hOut, textBuffer, (uint)width, new COORD { X = 0, Y = (short)row }, out _))
                return string.Empty;
            return CleanString(textBuffer.ToString()).TrimEnd();
        }

        /// <summary>
        /// Sends a string command to the MTA Server's console input.
        /// </summary>
        public static void SendConsoleCommand(uint processId, string command)
        {
            // Blank commands are dropped before attaching to the console.
            if (string.IsNullOrWhiteSpace(command)) return;

            // Typing is simulated by injecting key events into the server's console input, so the
            // server reads them as keyboard input.
            lock (_consoleLock)
            {
                FreeConsole();

                // Attach to target process console
                if (!AttachConsole(processId))
                {
                    // Could not attach (process might have exited or belongs to a different desktop session)
                    return;
                }

                IntPtr hInput = GetStdHandle(STD_INPUT_HANDLE);

                for (int i = 0; i < command.Length; i++)
                {
                    char ch = command[i];
                    // The low byte of VkKeyScan is the key code; shift state in the high byte is
                    // dropped, so UnicodeChar carries the actual character.
                    ushort vk = (ushort)(VkKeyScan(ch) & 0xFF);
                    // Map type 0 turns a virtual key into its scan code.
                    ushort scanCode = (ushort)MapVirtualKey(vk, 0);

                    PostKeyEvent(hInput, ch, vk, scanCode, true);  // Key Down
                    PostKeyEvent(hInput, ch, vk, scanCode, false); // Key Up
                }

                // Press ENTER (Carriage Return)
                PostKeyEvent(hInput, '\r', 0x0D, 0x1C, true);
                // Carriage return, virtual key 0x0D and scan code 0x1C, completes the line and
                // submits the command.
                PostKeyEvent(hInput, '\r', 0x0D, 0x1C, false);

                // Freed inside the lock so the next caller starts with no console attached.
                FreeConsole();
            }
        }

        private static void PostKeyEvent(IntPtr hInput, char ch, ushort vk, ushort scanCode, bool isDown)
        {
            var record = new INPUT_RECORD
            {
                EventType = 0x0001 // KEY_EVENT
            };

            record.KeyEvent = new KEY_EVENT_RECORD
            {
                bKeyDown = isDown ? 1 : 0,
                wRepeatCount = 1,
                wVirtualKeyCode = vk,
                wVirtualScanCode = scanCode,
                UnicodeChar = ch,
                dwControlKeyState = 0
            };

            // Failures are ignored, so a command can be partly typed if writing stops midway.
            WriteConsoleInput(hInput, new INPUT_RECORD[] { record }, 1, out _);
        }

        // --- Native Structures & Constants ---

        private struct COORD { public short X; public short Y; }
        private struct SMALL_RECT { public short Left; public short Top; public short Right; public short Bottom; }
        private struct CONSOLE_SCREEN_BUFFER_INFO
        {
            public COORD dwSize;
            public COORD dwCursorPosition;
            public ushort wAttributes;
            public SMALL_RECT srWindow;
            public COORD dwMaximumWindowSize;
        }

        /// <summary>
        /// Explicit layout mirrors the native union: the event type at offset 0 and the key record
        /// at 4 after padding.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct INPUT_RECORD
        {
            [FieldOffset(0)] public ushort EventType;
            [FieldOffset(4)] public KEY_EVENT_RECORD KeyEvent;
        }

        /// <summary>
        /// Unicode charset makes UnicodeChar a 2-byte WCHAR so field offsets match the native key
        /// record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct KEY_EVENT_RECORD
        {
            public int bKeyDown;
            public ushort wRepeatCount;
            public ushort wVirtualKeyCode;
            public ushort wVirtualScanCode;
            public char UnicodeChar;
            public uint dwControlKeyState;
        }
    }
}
