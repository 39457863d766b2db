// Stand-in for the serial cartridge programmer, a device these machines lack. It serves the
// programmer's serial protocol, as src/Program.cs speaks it, on a pseudo-terminal, and keeps the
// cartridge's PRG and CHR in a file.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace ProgrammerStandIn
{
    /// <summary>
    /// ProgrammerStandIn LINK CARTRIDGE [CHIPID]: LINK becomes a symbolic link to the pseudo-terminal,
    /// CARTRIDGE is 32768 PRG bytes then 8192 CHR bytes (blank when the file does not exist), and
    /// CHIPID is the flash ID in hex (B6 when left out).
    /// </summary>
    class Program
    {
        const int O_RDWR = 2;
        const int O_NOCTTY = 0x100;
        const int prgSize = 32768;
        const int chrSize = 8192;

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);

        [DllImport("libc")]
        static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);

        static FileStream master;
        static byte[] cartridge;
        static string cartridgePath;

        static void Main(string[] args)
        {
            string link = args[0];
            cartridgePath = args[1];
            byte chipId = args.Length > 2 ? Convert.ToByte(args[2], 16) : (byte)0xB6;

            cartridge = new byte[prgSize + chrSize];
            if (File.Exists(cartridgePath))
            {
                Array.Copy(File.ReadAllBytes(cartridgePath), cartridge, cartridge.Length);
            }
            else
            {
                Array.Fill(cartridge, (byte)0xFF);
            }

            int masterFd = posix_openpt(O_RDWR | O_NOCTTY);
            if (masterFd < 0 || grantpt(masterFd) != 0 || unlockpt(masterFd) != 0)
            {
                Console.Error.WriteLine("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
                Environment.Exit(1);
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(masterFd));
            // Our own handle on the slave side keeps the master from seeing a hang-up each time the
            // program closes the port.
            open(slave, O_RDWR | O_NOCTTY);
            master = new FileStream(new SafeFileHandle((IntPtr)masterFd, true), FileAccess.ReadWrite, 0);
            File.CreateSymbolicLink(link, slave);

            while (true)
            {
                byte command = ReadData();
                if (command == 0x00)
                {
                    master.Write(Encoding.ASCII.GetBytes("RetroBlaster"));
                }
                else if (command == 0x64)
                {
                    master.WriteByte(chipId);
                }
                else if (command == 0x45)
                {
                    Array.Fill(cartridge, (byte)0xFF);
                    File.WriteAllBytes(cartridgePath, cartridge);
                    master.WriteByte(1);
                }
                else if (command == 0x46)
                {
                    // A flash cell can only be cleared, so each byte keeps the bits of both.
                    for (int i = 0; i < cartridge.Length; i++)
                    {
                        cartridge[i] &= ReadData();
                    }
                    File.WriteAllBytes(cartridgePath, cartridge);
                }
                else if (command == 0x66)
                {
                    master.Write(cartridge, ReadNumber(), 512);
                }
                else if (command == 0x67)
                {
                    int offset = ReadNumber();
                    int bank = ReadNumber();
                    master.Write(cartridge, prgSize + bank * chrSize + offset, 512);
                }
                // 0x05 starts a read pass and needs no reply.
            }
        }

        static byte ReadData()
        {
            int value = master.ReadByte();
            if (value < 0)
            {
                Environment.Exit(0);
            }
            return (byte)value;
        }

        /// <summary>
        /// Reads a number sent as decimal text ended by 'n'.
        /// </summary>
        static int ReadNumber()
        {
            int number = 0;
            for (byte digit = ReadData(); digit != 'n'; digit = ReadData())
            {
                number = number * 10 + (digit - '0');
            }
            return number;
        }
    }
}
