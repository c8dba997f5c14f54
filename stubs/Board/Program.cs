// Stand-in for the Eldaro 717 board, which can't be had here. It opens a pseudo-terminal,
// publishes its slave side in the HID device folder (HID_DEVICES, default: hid-devices under
// the temp folder) as the board's device node, and answers the programmer's 38-byte command
// packets with its own program memory (64 KB) and voice flash (4 MB). Set to run mode, it
// writes them to program.bin and flash.bin in its working directory.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Board
{
    class Program
    {
        #region Constants

        private const int PACKET_SIZE = 38;
        private const int PROGRAM_SIZE = 0x10000;
        private const int FLASH_SIZE = 0x400000;
        private const int BLOCK_SIZE = 0x10000;
        private const String LINK_NAME = "hid#vid_1240&pid_fa7a#board";

        private const byte CMD_PROGRAM_MEM_BLOCK = 0x01;
        private const byte CMD_READ_EEPROM_PAGE = 0x02;
        private const byte CMD_EEPROM_CLEAR_PROTECTION = 0x03;
        private const byte CMD_ERASE_EEPROM_BLOCK = 0x04;
        private const byte CMD_WRITE_EEPROM_PAGE = 0x05;
        private const byte CMD_SET_MODE = 0x06;
        private const byte CMD_ACK = 0x0D;
        private const byte RUN_MODE = 0x00;

        #endregion Constants

        // own handle on the slave side, so that reads on the master don't fail between downloads
        private static FileStream slave;

        #region libc

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(String target, String linkPath);

        #endregion libc

        static void Main()
        {
            byte[] program = new byte[PROGRAM_SIZE];
            byte[] flash = new byte[FLASH_SIZE];
            byte[] packet = new byte[PACKET_SIZE];
            byte[] termios = new byte[256];

            // all memory starts erased
            Fill(program, 0, PROGRAM_SIZE);
            Fill(flash, 0, FLASH_SIZE);

            // open a pseudo-terminal whose slave side passes bytes unchanged
            FileStream master = new FileStream("/dev/ptmx", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            int fd = master.SafeFileHandle.DangerousGetHandle().ToInt32();
            if (grantpt(fd) != 0 || unlockpt(fd) != 0)
                throw new IOException("pseudo-terminal not available: errno " + Marshal.GetLastWin32Error());
            String slaveName = Marshal.PtrToStringAnsi(ptsname(fd));
            tcgetattr(fd, termios);
            cfmakeraw(termios);
            tcsetattr(fd, 0, termios);

            slave = new FileStream(slaveName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

            // publish the slave as the board's device node
            String folder = Environment.GetEnvironmentVariable("HID_DEVICES");
            if (String.IsNullOrEmpty(folder))
                folder = Path.Combine(Path.GetTempPath(), "hid-devices");
            Directory.CreateDirectory(folder);
            String link = Path.Combine(folder, LINK_NAME);
            File.Delete(link);
            if (symlink(slaveName, link) != 0)
                throw new IOException("cannot create " + link + ": errno " + Marshal.GetLastWin32Error());
            Console.WriteLine(link);

            while (true)
            {
                for (int n = 0; n < PACKET_SIZE; )
                    n += master.Read(packet, n, PACKET_SIZE - n);

                int add = (packet[2] << 16) | (packet[3] << 8) | packet[4];
                int length = packet[5];
                switch (packet[1])
                {
                    case CMD_PROGRAM_MEM_BLOCK:
                        Array.Copy(packet, 6, program, add, length);
                        break;
                    case CMD_READ_EEPROM_PAGE:
                        Array.Copy(flash, add, packet, 6, length);
                        break;
                    case CMD_EEPROM_CLEAR_PROTECTION:
                        break;
                    case CMD_ERASE_EEPROM_BLOCK:
                        Fill(flash, add - add % BLOCK_SIZE, BLOCK_SIZE);
                        break;
                    case CMD_WRITE_EEPROM_PAGE:
                        Array.Copy(packet, 6, flash, add, length);
                        break;
                    case CMD_SET_MODE:
                        if (packet[6] == RUN_MODE)
                        {
                            File.WriteAllBytes("program.bin", program);
                            File.WriteAllBytes("flash.bin", flash);
                            Console.WriteLine("run mode: wrote program.bin and flash.bin");
                        }
                        break;
                }

                packet[1] = CMD_ACK;
                master.Write(packet, 0, PACKET_SIZE);
                master.Flush();
            }
        }

        private static void Fill(byte[] memory, int start, int length)
        {
            for (int i = start; i < start + length; i++)
                memory[i] = 0xFF;
        }
    }
}
