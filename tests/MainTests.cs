using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace MelmeTia.Tests
{
    // Mono's Windows Forms has one UI thread: no test runs beside another
    [CollectionDefinition("UI", DisableParallelization = true)]
    public class UICollection { }

    /// <summary>
    /// Drives the real Main the way its clicks do, against the board stand-in (stubs/Board)
    /// published in a device folder of the test's own
    /// </summary>
    [Collection("UI")]
    public class MainTests : IDisposable
    {
        /// <summary>
        /// Unique per test; it holds the device folder, the generated input files and the board's
        /// output files.
        /// </summary>
        private readonly String work;
        private readonly String devices;
        private readonly Main main;
        /// <summary>
        /// Stays null until StartBoard, which is why StopBoard checks for null.
        /// </summary>
        private Process board;

        public MainTests()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test instance gets its
            // own folder.
            work = Path.Combine(Path.GetTempPath(), "melmetia-" + Guid.NewGuid().ToString("N"));
            devices = Path.Combine(work, "devices");
            Directory.CreateDirectory(devices);
            Environment.SetEnvironmentVariable("HID_DEVICES", devices);
            main = new Main();
        }

        public void Dispose()
        {
            // The board is stopped before the folder it works in and links into is deleted.
            StopBoard();
            main.Dispose();
            Directory.Delete(work, true);
        }

        #region Helpers

        private void StartBoard()
        {
            // Runs Board.exe from the test output folder under mono; the quotes keep a path with
            // spaces as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Board.exe") + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // The board writes program.bin and flash.bin into its working directory, so they land
            // in work, where the tests read them.
            info.WorkingDirectory = work;
            // ReadLine blocks until the board prints its link; null means the board's output ended
            // before it published a device.
            board = Process.Start(info);
            // the board prints its device link once it is published
            Assert.NotNull(board.StandardOutput.ReadLine());
        }

        private void StopBoard()
        {
            if (board != null && !board.HasExited)
            {
                // Waiting for exit ensures the process is gone before the caller goes on, such as
                // ticking the timer to see the board vanish.
                board.Kill();
                board.WaitForExit();
            }
        }

        private T Field<T>(String name)
        {
            // An unknown name makes GetField return null, so a renamed field in Main shows up here
            // as a NullReferenceException.
            return (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
        }

        private void SetField(String name, Object value)
        {
            typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, value);
        }

        private void Call(String name, params Object[] args)
        {
            // Exceptions thrown inside the handler arrive wrapped in a TargetInvocationException.
            typeof(Main).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, args);
        }

        private void Click(String handler)
        {
            // Passes the form as sender and EventArgs.Empty, matching the (object, EventArgs)
            // shape of the event handlers.
            Call(handler, main, EventArgs.Empty);
        }

        private String Status
        {
            get { return Field<TextBox>("tbStatus").Text; }
        }

        /// <summary>
        /// Intel HEX record with its checksum, without the trailing CR
        /// </summary>
        private static String Record(int address, byte type, byte[] data)
        {
            // For Record(0x1400, 0, bytes 0..15) the header is ":10140000".
            StringBuilder line = new StringBuilder(String.Format(":{0:X2}{1:X4}{2:X2}", data.Length, address, type));
            // The sum covers the length, both address bytes, the type and then each data byte; the
            // two's complement low byte is the checksum. In the example, 16 + 0x14 + 0 + 0 + 120 =
            // 156, and -156 & 0xFF = 0x64.
            int sum = data.Length + (address >> 8) + (address & 0xFF) + type;
            foreach (byte b in data)
            {
                line.Append(b.ToString("X2"));
                sum += b;
            }
            return line.Append(((-sum) & 0xFF).ToString("X2")).ToString();
        }

        /// <summary>
        /// Joins the lines by CR and DES encrypts them as an .oled file
        /// </summary>
        private String Oled(params String[] lines)
        {
            // Always the same path, so each call replaces the previous .oled file.
            String oled = Path.Combine(work, "board.oled");
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // DES needs an 8-byte key and IV, and eight ASCII characters give exactly that.
            des.Key = Encoding.ASCII.GetBytes("ABCDEFGH");
            des.IV = Encoding.ASCII.GetBytes("IJKLMNOP");
            // Disposing the CryptoStream writes the final padded block and closes the file before
            // the path is returned.
            using (CryptoStream crypto = new CryptoStream(File.Create(oled), des.CreateEncryptor(), CryptoStreamMode.Write))
            {
                // Lines are joined by CR with no trailing CR, and an empty string becomes a blank
                // line.
                byte[] text = Encoding.ASCII.GetBytes(String.Join("\r", lines));
                crypto.Write(text, 0, text.Length);
            }
            return oled;
        }

        private static byte[] Bytes(int first, int count)
        {
            byte[] data = new byte[count];
            // The byte cast wraps, so Bytes(0xA0, 4) gives A0 A1 A2 A3 and counts past 0xFF start
            // again at 0.
            for (int i = 0; i < count; i++)
                data[i] = (byte)(first + i);
            return data;
        }

        #endregion Helpers

        [Fact]
        public void StartShowsTitleAndResourceArt()
        {
            Assert.Equal("Eldaro 717 USB Interface 1.0.2", main.Text);
            Assert.Equal(new Size(254, 54), Field<PictureBox>("pictureBox1").Image.Size);
            Assert.NotSame(new Form().Icon, main.Icon);
            Assert.Equal(16, main.Icon.Width);
        }

        [Fact]
        public void ClearEmptiesStatus()
        {
            // Puts text in first so the clear has something to remove.
            Field<TextBox>("tbStatus").AppendText("Opened: x.oled\r\n");
            Click("btnClear_Click");
            Assert.Equal("", Status);
        }

        [Fact]
        public void DetectionFollowsTheBoard()
        {
            StartBoard();
            // Main checks for the board only on a timer tick, so each tick here stands in for the
            // timer firing.
            Click("timer1_Tick");
            Assert.Equal("Eldaro Board Detected", Field<Label>("lblBoardDetected").Text);

            StopBoard();
            Click("timer1_Tick");
            Assert.Equal("Eldaro Board Not Detected!", Field<Label>("lblBoardDetected").Text);
        }

        [Fact]
        public void FirmwareDownloadWritesProgramMemoryFromStartAddress()
        {
            // records below and from 0x1400 on, a blank line among them
            String oled = Oled(
                Record(0x0100, 0, Bytes(0xA0, 4)),
                Record(0x1400, 0, Bytes(0, 16)),
                "",
                Record(0x1410, 0, Bytes(16, 16)),
                Record(0x1420, 0, Bytes(32, 5)),
                Record(0, 1, new byte[0]));

            StartBoard();
            Click("timer1_Tick");
            // Set directly instead of through the Browse dialog.
            SetField("firmwareFile", oled);
            Field<CheckBox>("cbFirmware").Checked = true;
            Click("btnDownload_Click");

            Assert.Contains("writing firmware . . . completed", Status);
            Assert.Contains("Programming completed in", Status);
            byte[] program = File.ReadAllBytes(Path.Combine(work, "program.bin"));
            // The 16, 16 and 5 bytes from 0x1400 are contiguous values 0..36. Everything from
            // 0x1425 (0x1400 + 37) to the end stays erased, and so does the record at 0x0100,
            // below 0x1400.
            Assert.Equal(Bytes(0, 37), new ArraySegment<byte>(program, 0x1400, 37));
            Assert.All(new ArraySegment<byte>(program, 0x1425, program.Length - 0x1425), b => Assert.Equal(0xFF, b));
            Assert.Equal(0xFF, program[0x0100]);
        }

        [Fact]
        public void FirmwareDownloadFailsOnUnencryptedFileOrUnacknowledgedBlock()
        {
            // a plain text file: the board is set back to run mode and released
            String plain = Path.Combine(work, "plain.oled");
            File.WriteAllText(plain, Record(0x1400, 0, Bytes(0, 16)) + "\r");
            StartBoard();
            Click("timer1_Tick");
            SetField("firmwareFile", plain);
            Field<CheckBox>("cbFirmware").Checked = true;
            Click("btnDownload_Click");
            Assert.Contains("writing firmware . . . failed!", Status);
            // program.bin exists only after a run-mode packet, so the board was set back to run
            // mode even though decryption failed.
            Assert.True(File.Exists(Path.Combine(work, "program.bin")));
            Assert.True(Field<Microsoft.Win32.SafeHandles.SafeFileHandle>("hidHandle").IsClosed);
            Assert.True(Field<Button>("btnDownload").Enabled);

            // a device that takes packets but never acknowledges them
            StopBoard();
            // Swaps the board link for an empty regular file under a device name. It still counts
            // as a device, but what is written to it never comes back as an acknowledgement.
            File.Delete(Path.Combine(devices, "hid#vid_1240&pid_fa7a#board"));
            File.WriteAllText(Path.Combine(devices, "hid#vid_1240&pid_fa7a#deaf"), "");
            Click("timer1_Tick");
            SetField("firmwareFile", Oled(Record(0x1400, 0, Bytes(0, 16))));
            // Clears the earlier "failed!" so that the next assertion proves this second download
            // failed.
            Click("btnClear_Click");
            Click("btnDownload_Click");
            Assert.Contains("writing firmware . . . failed!", Status);
            Assert.DoesNotContain("Programming completed", Status);
        }

        [Fact]
        public void VoiceDownloadFillsBank2AndItsMap()
        {
            // one.pcm holds 40 bytes (1..40) and two.pcm holds 7 bytes (100..106).
            File.WriteAllBytes(Path.Combine(work, "one.pcm"), Bytes(1, 40));
            File.WriteAllBytes(Path.Combine(work, "two.pcm"), Bytes(100, 7));
            String xml = Path.Combine(work, "voice.xml");
            File.WriteAllText(xml,
                "<voice>\n" +
                "  <phrase>\n    <index>0</index>\n    <file>one.pcm</file>\n  </phrase>\n" +
                "  <phrase>\n    <index>1</index>\n    <file>two.pcm</file>\n  </phrase>\n" +
                "</voice>\n");

            StartBoard();
            Click("timer1_Tick");
            // as Browse does, then the user picks bank 2
            Call("OpenVoiceConfig", xml);
            SetField("voiceConfigFile", xml);
            Field<RadioButton>("rbBank1").Checked = true;
            Field<CheckBox>("cbVoice").Checked = true;
            Field<RadioButton>("rbBank2").Checked = true;
            Click("btnDownload_Click");

            Assert.Contains("writing voice file 2 of 2 . . . completed", Status);
            byte[] flash = File.ReadAllBytes(Path.Combine(work, "flash.bin"));
            // Bank 2 phrase data begins 0x400 past 0x200000, and the second phrase follows the
            // first at 0x200400 + 40 = 0x200428.
            Assert.Equal(Bytes(1, 40), new ArraySegment<byte>(flash, 0x200400, 40));
            Assert.Equal(Bytes(100, 7), new ArraySegment<byte>(flash, 0x200428, 7));
            // The map holds three-byte little-endian addresses: the first phrase's first and last
            // bytes (0x200400, 0x200427), then the second phrase's first and last bytes (0x200428,
            // 0x20042E).
            Assert.Equal(new byte[] { 0x00, 0x04, 0x20, 0x27, 0x04, 0x20, 0x28, 0x04, 0x20, 0x2E, 0x04, 0x20 },
                new ArraySegment<byte>(flash, 0x200000, 12));
            Assert.Equal(110, flash[31]);
            // 0x100400, one megabyte below the bank 2 data, stays erased, so the first bank choice
            // was not used.
            Assert.Equal(0xFF, flash[0x100400]);
        }

        [Fact]
        public void DownloadStopsOnMissingBoardFileOrCancel()
        {
            // No board has been started, so the tick finds an empty device folder.
            Click("timer1_Tick");
            Click("btnDownload_Click");
            Assert.Contains("Programming failed: board not detected!", Status);

            StartBoard();
            Click("timer1_Tick");
            Field<CheckBox>("cbFirmware").Checked = true;
            Click("btnDownload_Click");
            Assert.Contains("Programming failed: firmware file not selected!", Status);

            // This file is never created; Cancel is clicked first, so the download stops before it
            // tries to read the file.
            SetField("firmwareFile", Path.Combine(work, "board.oled"));
            Click("btnCancelDownload_Click");
            Click("btnDownload_Click");
            Assert.Contains("Programming was canceled by user", Status);
            Assert.DoesNotContain("writing firmware", Status);
            Assert.True(Field<Button>("btnDownload").Enabled);
        }
    }
}
