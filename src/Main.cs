/*
 * A Windows Forms tool that polls every half second for a USB HID device whose path holds both
 * configured ID strings, then programs it when Download is clicked. Firmware comes from a
 * DES-decrypted text file of Intel-hex-style records: it is assembled into a 64 KB image and sent
 * in 32-byte blocks. Voice data comes from files listed in an XML config: they are written into
 * one of three 1 MB banks, along with a start/end address map and a per-bank marker. Every command
 * goes through WriteCommandPacket, which fills the shared packet buffer, writes it, and reads the
 * reply back into the same buffer. OpenDevice must therefore run before any command, and
 * CloseDevice after the last one. The bank base in memOffset is set by the radio buttons, and the
 * detection flag by the timer.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Xml;
using System.Text;
using HidInterface;
using Microsoft.Win32.SafeHandles;

namespace MelmeTia
{
    /// <summary>
    /// Form whose event handlers run the whole programming sequence on the UI thread. Only
    /// Application.DoEvents inside WriteVoiceFile lets other events, such as Cancel or timer ticks,
    /// run mid-transfer.
    /// </summary>
    public class Main : Form
    {
        #region Constants

        /// <summary>
        /// Appended to the title in the constructor, which replaces the title set by
        /// InitializeComponent.
        /// </summary>
        private const string VERSION_STR = "1.0.2";
        /// <summary>
        /// Firmware image bytes below this address are never sent; transfer starts at 0x1400
        /// (5120).
        /// </summary>
        private const UInt16 PRG_START_ADD = 0x1400;
        /// <summary>
        /// Payload bytes per command packet. It is also the page size used for voice writes and for
        /// the two page reads in WriteVoiceBankCount.
        /// </summary>
        private const UInt16 BUFFER_SIZE = 32;
        /// <summary>
        /// Initial size of packet: a 6-byte header plus 32 data bytes. OpenDevice replaces the
        /// buffer with one of the device's output report length when that length is non-zero.
        /// </summary>
        private const UInt16 PACKET_SIZE = 38;
        private const UInt16 PACKET_HEADER_SIZE = 0x05;
        /// <summary>
        /// 0x10000 = 65536 bytes: the firmware image buffer size, and also the address stride
        /// between erase blocks in EraseVoiceBank.
        /// </summary>
        private const UInt32 IMAGE_SIZE = 0x10000;
        /// <summary>
        /// DetectDevice accepts a device path only if it contains both this substring and PID.
        /// </summary>
        private const String VID = "vid_1240";
        private const String PID = "pid_fa7a";

        /// <summary>
        /// Command codes are placed in packet[1]; the device's reply is judged by whether its
        /// packet[1] equals CMD_ACK.
        /// </summary>
        private const byte CMD_PROGRAM_MEM_BLOCK = 0x01;
        private const byte CMD_READ_EEPROM_PAGE = 0x02;
        private const byte CMD_EEPROM_CLEAR_PROTECTION = 0x03;
        private const byte CMD_ERASE_EEPROM_BLOCK = 0x04;
        private const byte CMD_WRITE_EEPROM_PAGE = 0x05;
        private const byte CMD_SET_MODE = 0x06;
        private const byte CMD_ACK = 0x0D;
        /// <summary>
        /// Sent as the single data byte of a CMD_SET_MODE command by WriteMode.
        /// </summary>
        private const byte RUN_MODE = 0x00;
        private const byte PROG_MODE = 0x01;

        /// <summary>
        /// Owns timer1, so disposing it in Dispose also stops the detection timer.
        /// </summary>
        private IContainer components;
        private TextBox tbFirmwareFile;
        private Button btnBrowseFirmware;
        private Button btnDownload;
        private CheckBox cbFirmware;
        private CheckBox cbVoice;
        private OpenFileDialog openFileDialog1;
        private TextBox tbStatus;
        private Timer timer1;
        private Label lblBoardDetected;
        private GroupBox gbDownloadSelect;
        private GroupBox gbProgrammingStatus;
        private Button btnCancelDownload;
        private Button btnClear;
        private Button btnBrowseVoice;
        private TextBox tbVoiceFile;
        private RadioButton rbBank1;
        private RadioButton rbBank2;
        private RadioButton rbBank3;
        private GroupBox gbVoiceSelect;
        private GroupBox grpFirmwareSelect;

        #endregion Constants

        #region Globals

        /// <summary>
        /// Shared request/reply buffer. Byte 0 is zero, byte 1 the command, bytes 2-4 the address
        /// high/mid/low, byte 5 the payload length, and bytes 6 onward the payload. ReadDataPacket
        /// overwrites it with the device's reply.
        /// </summary>
        private byte[] packet;
        private String firmwareFile;
        private String voiceConfigFile;
        /// <summary>
        /// File names in the order built by OpenVoiceConfig; a file's position here is also its map
        /// entry index.
        /// </summary>
        private List<String> voiceFileList;
        /// <summary>
        /// Next free address in the bank while voice files are written back to back.
        /// </summary>
        private UInt32 memAdd;
        /// <summary>
        /// Base address of the selected voice bank: 0x100000, 0x200000 or 0x300000.
        /// </summary>
        private UInt32 memOffset;
        /// <summary>
        /// Start and inclusive end address of the voice file most recently written, passed to
        /// WriteVoiceMapEntry.
        /// </summary>
        private UInt32 startAdd;
        private UInt32 endAdd;
        private String voicePath;
        /// <summary>
        /// Set by the Cancel button and read only at the checkpoints in btnDownload_Click, which
        /// reset it when they act on it.
        /// </summary>
        private Boolean cancelDownloadFlag;
        /// <summary>
        /// Opened by OpenDevice and closed by CloseDevice; null until the first download.
        /// </summary>
        private SafeFileHandle hidHandle;
        /// <summary>
        /// Refreshed on every timer tick; the packet read and write methods refuse to run while it
        /// is false.
        /// </summary>
        private Boolean myDeviceDetected;
        /// <summary>
        /// Path of the first matching device found by the last successful DetectDevice.
        /// </summary>
        private String myDevicePathName;

        private Hid myHid = new Hid();
        /// <summary>
        /// Synchronous stream over hidHandle through which every packet is written and read.
        /// </summary>
        private System.IO.FileStream fileStreamDeviceData;
        private System.Windows.Forms.PictureBox pictureBox1;

        #endregion Globals

        #region Structures

        /// <summary>
        /// One parsed hex record, with fields in the order they appear in the text: count, address,
        /// type, data, checksum.
        /// </summary>
        private struct IntelHex32
        {
            public byte dataSize;
            public byte highAdd;
            public byte midAdd;
            public byte lowAdd;
            public byte recType;
            /// <summary>
            /// Holds exactly dataSize bytes.
            /// </summary>
            public byte[] data;
            public byte checkSum;
        }

        #endregion Structures

        #region Constructors

        /// <summary>
        /// Sets the default bank to the same base that rbBank1 selects, and starts device polling.
        /// </summary>
        public Main()
        {
            // Must run first, because timer1 and every control are created inside
            // InitializeComponent.
            InitializeComponent();

            // set title to include version string
            this.Text = "Eldaro 717 USB Interface " + VERSION_STR;

            // default location of voice flash memory bank 1
            memOffset = 0x100000;

            // allocate resources
            packet = new byte[PACKET_SIZE];

            // setup device detection timer
            timer1.Interval = 500;
            // The first DetectDevice runs one interval (500 ms) later, so myDeviceDetected stays
            // false until then.
            timer1.Enabled = true;
            timer1.Start();
        }
        #endregion


        #region Dispose
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(Boolean disposing)
        {
            // components is null only if InitializeComponent never ran.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // return control to system
            base.Dispose(disposing);
        }
        #endregion Dispose

        #region ComponentInitialization

        #region Initialization
        /// <summary>
        /// This initializes all components and it's members.  Manually changing the content of
        /// this section is not recommended, though.  This is generated with Visual Studio, and
        /// changes here takes affect in Visual Studio also!
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            tbFirmwareFile = new TextBox();
            btnBrowseFirmware = new Button();
            gbProgrammingStatus = new GroupBox();
            btnClear = new Button();
            tbStatus = new TextBox();
            lblBoardDetected = new Label();
            gbDownloadSelect = new GroupBox();
            btnCancelDownload = new Button();
            btnDownload = new Button();
            cbVoice = new CheckBox();
            cbFirmware = new CheckBox();
            openFileDialog1 = new OpenFileDialog();
            timer1 = new Timer(components);
            btnBrowseVoice = new Button();
            tbVoiceFile = new TextBox();
            rbBank1 = new RadioButton();
            rbBank2 = new RadioButton();
            rbBank3 = new RadioButton();
            gbVoiceSelect = new GroupBox();
            grpFirmwareSelect = new GroupBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            gbProgrammingStatus.SuspendLayout();
            gbDownloadSelect.SuspendLayout();
            gbVoiceSelect.SuspendLayout();
            grpFirmwareSelect.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();

            // tbFirmwareFile
            tbFirmwareFile.BackColor = System.Drawing.SystemColors.Control;
            tbFirmwareFile.Location = new System.Drawing.Point(18, 21);
            tbFirmwareFile.Name = "tbFirmwareFile";
            tbFirmwareFile.Size = new System.Drawing.Size(294, 20);
            tbFirmwareFile.TabIndex = 1;
            
            // btnBrowseFirmware
            btnBrowseFirmware.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
            btnBrowseFirmware.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            btnBrowseFirmware.ForeColor = System.Drawing.Color.White;
            btnBrowseFirmware.Location = new System.Drawing.Point(318, 19);
            btnBrowseFirmware.Name = "btnBrowseFirmware";
            btnBrowseFirmware.Size = new System.Drawing.Size(75, 23);
            btnBrowseFirmware.TabIndex = 2;
            btnBrowseFirmware.Text = "Browse";
            btnBrowseFirmware.UseVisualStyleBackColor = false;
            btnBrowseFirmware.Click += new System.EventHandler(this.btnBrowseFirmware_Click);
            
            // gbProgrammingStatus
            gbProgrammingStatus.Controls.Add(btnClear);
            gbProgrammingStatus.Controls.Add(tbStatus);
            gbProgrammingStatus.Controls.Add(lblBoardDetected);
            gbProgrammingStatus.ForeColor = System.Drawing.Color.Silver;
            gbProgrammingStatus.Location = new System.Drawing.Point(17, 223);
            gbProgrammingStatus.Name = "gbProgrammingStatus";
            gbProgrammingStatus.Size = new System.Drawing.Size(411, 288);
            gbProgrammingStatus.TabIndex = 13;
            gbProgrammingStatus.TabStop = false;
            gbProgrammingStatus.Text = "Programming Status";

            // btnClear
            btnClear.BackColor = System.Drawing.Color.FromArgb(199, 171, 131);
            btnClear.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            btnClear.ForeColor = System.Drawing.Color.Black;
            btnClear.Location = new System.Drawing.Point(221, 22);
            btnClear.Name = "btnClear";
            btnClear.Size = new System.Drawing.Size(75, 23);
            btnClear.TabIndex = 11;
            btnClear.Text = "Clear";
            btnClear.UseVisualStyleBackColor = false;
            btnClear.Click += new System.EventHandler(this.btnClear_Click);
            
            // tbStatus
            tbStatus.ForeColor = System.Drawing.Color.Black;
            tbStatus.Location = new System.Drawing.Point(18, 61);
            tbStatus.Multiline = true;
            tbStatus.Name = "tbStatus";
            tbStatus.ReadOnly = true;
            tbStatus.ScrollBars = ScrollBars.Vertical;
            tbStatus.Size = new System.Drawing.Size(375, 208);
            tbStatus.TabIndex = 9;

            // lblBoardDetected
            this.lblBoardDetected.BackColor = System.Drawing.Color.DarkRed;
            this.lblBoardDetected.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBoardDetected.ForeColor = System.Drawing.Color.White;
            this.lblBoardDetected.Location = new System.Drawing.Point(18, 25);
            this.lblBoardDetected.Name = "lblBoardDetected";
            this.lblBoardDetected.Size = new System.Drawing.Size(180, 17);
            this.lblBoardDetected.TabIndex = 10;
            this.lblBoardDetected.Text = "Eldaro Board Not Detected!";
            this.lblBoardDetected.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            
            // gbDownloadSelect
            gbDownloadSelect.Controls.Add(btnCancelDownload);
            gbDownloadSelect.Controls.Add(btnDownload);
            gbDownloadSelect.Controls.Add(cbVoice);
            gbDownloadSelect.Controls.Add(cbFirmware);
            gbDownloadSelect.ForeColor = System.Drawing.Color.Silver;
            gbDownloadSelect.Location = new System.Drawing.Point(17, 156);
            gbDownloadSelect.Name = "gbDownloadSelect";
            gbDownloadSelect.Size = new System.Drawing.Size(411, 61);
            gbDownloadSelect.TabIndex = 12;
            gbDownloadSelect.TabStop = false;
            gbDownloadSelect.Text = "Download Selections";

            // btnCancelDownload
            btnCancelDownload.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
            btnCancelDownload.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            btnCancelDownload.ForeColor = System.Drawing.Color.White;
            btnCancelDownload.ImageAlign = System.Drawing.ContentAlignment.TopRight;
            btnCancelDownload.Location = new System.Drawing.Point(221, 21);
            btnCancelDownload.Name = "btnCancelDownload";
            btnCancelDownload.Size = new System.Drawing.Size(75, 23);
            btnCancelDownload.TabIndex = 9;
            btnCancelDownload.Text = "Cancel";
            btnCancelDownload.UseVisualStyleBackColor = false;
            btnCancelDownload.Click += new System.EventHandler(this.btnCancelDownload_Click);

            // btnDownload
            btnDownload.BackColor = System.Drawing.Color.FromArgb(96, 96, 96);
            btnDownload.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            btnDownload.ForeColor = System.Drawing.Color.White;
            btnDownload.Location = new System.Drawing.Point(318, 21);
            btnDownload.Name = "btnDownload";
            btnDownload.Size = new System.Drawing.Size(75, 23);
            btnDownload.TabIndex = 5;
            btnDownload.Text = "Download";
            btnDownload.UseVisualStyleBackColor = false;
            btnDownload.Click += new System.EventHandler(this.btnDownload_Click);

            // cbVoice
            cbVoice.AutoSize = true;
            cbVoice.Location = new System.Drawing.Point(92, 25);
            cbVoice.Name = "cbVoice";
            cbVoice.Size = new System.Drawing.Size(53, 17);
            cbVoice.TabIndex = 6;
            cbVoice.Text = "Voice";
            cbVoice.UseVisualStyleBackColor = true;

            // cbFirmware
            cbFirmware.AutoSize = true;
            cbFirmware.Location = new System.Drawing.Point(18, 25);
            cbFirmware.Name = "cbFirmware";
            cbFirmware.Size = new System.Drawing.Size(68, 17);
            cbFirmware.TabIndex = 8;
            cbFirmware.Text = "Firmware";
            cbFirmware.UseVisualStyleBackColor = true;
            
            // openFileDialog1
            openFileDialog1.FileName = "openFileDialog1";

            // timer1
            timer1.Tick += new System.EventHandler(this.timer1_Tick);

            // btnBrowseVoice
            btnBrowseVoice.BackColor = System.Drawing.Color.FromArgb(199, 171, 131);
            btnBrowseVoice.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            btnBrowseVoice.ForeColor = System.Drawing.Color.Black;
            btnBrowseVoice.Location = new System.Drawing.Point(318, 19);
            btnBrowseVoice.Name = "btnBrowseVoice";
            btnBrowseVoice.Size = new System.Drawing.Size(75, 23);
            btnBrowseVoice.TabIndex = 2;
            btnBrowseVoice.Text = "Browse";
            btnBrowseVoice.UseVisualStyleBackColor = false;
            btnBrowseVoice.Click += new System.EventHandler(this.btnBrowseVoice_Click);
            
            // tbVoiceFile
            tbVoiceFile.BackColor = System.Drawing.SystemColors.Control;
            tbVoiceFile.Location = new System.Drawing.Point(18, 21);
            tbVoiceFile.Name = "tbVoiceFile";
            tbVoiceFile.Size = new System.Drawing.Size(294, 20);
            tbVoiceFile.TabIndex = 1;
            
            // rbBank1
            rbBank1.AutoSize = true;
            rbBank1.ForeColor = System.Drawing.Color.Silver;
            rbBank1.Location = new System.Drawing.Point(18, 47);
            rbBank1.Name = "rbBank1";
            rbBank1.Size = new System.Drawing.Size(59, 17);
            rbBank1.TabIndex = 3;
            rbBank1.Text = "Bank 1";
            rbBank1.UseVisualStyleBackColor = true;
            rbBank1.CheckedChanged += new System.EventHandler(this.rbBank1_CheckedChanged);

            // rbBank2
            rbBank2.AutoSize = true;
            rbBank2.Location = new System.Drawing.Point(92, 47);
            rbBank2.Name = "rbBank2";
            rbBank2.Size = new System.Drawing.Size(59, 17);
            rbBank2.TabIndex = 4;
            rbBank2.Text = "Bank 2";
            rbBank2.UseVisualStyleBackColor = true;
            rbBank2.CheckedChanged += new System.EventHandler(this.rbBank2_CheckedChanged);

            // rbBank3
            rbBank3.AutoSize = true;
            rbBank3.Location = new System.Drawing.Point(162, 47);
            rbBank3.Name = "rbBank3";
            rbBank3.Size = new System.Drawing.Size(59, 17);
            rbBank3.TabIndex = 5;
            rbBank3.Text = "Bank 3";
            rbBank3.UseVisualStyleBackColor = true;
            rbBank3.CheckedChanged += new System.EventHandler(this.rbBank3_CheckedChanged);

            // gbVoiceSelect
            gbVoiceSelect.Controls.Add(rbBank3);
            gbVoiceSelect.Controls.Add(rbBank2);
            gbVoiceSelect.Controls.Add(rbBank1);
            gbVoiceSelect.Controls.Add(tbVoiceFile);
            gbVoiceSelect.Controls.Add(btnBrowseVoice);
            gbVoiceSelect.ForeColor = System.Drawing.Color.Silver;
            gbVoiceSelect.Location = new System.Drawing.Point(17, 73);
            gbVoiceSelect.Name = "gbVoiceSelect";
            gbVoiceSelect.Size = new System.Drawing.Size(411, 76);
            gbVoiceSelect.TabIndex = 11;
            gbVoiceSelect.TabStop = false;
            gbVoiceSelect.Text = "Voice Selection";

            // grpFirmwareSelect
            grpFirmwareSelect.BackColor = System.Drawing.Color.Black;
            grpFirmwareSelect.Controls.Add(tbFirmwareFile);
            grpFirmwareSelect.Controls.Add(btnBrowseFirmware);
            grpFirmwareSelect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            grpFirmwareSelect.ForeColor = System.Drawing.Color.Silver;
            grpFirmwareSelect.Location = new System.Drawing.Point(17, 11);
            grpFirmwareSelect.Name = "grpFirmwareSelect";
            grpFirmwareSelect.Size = new System.Drawing.Size(411, 56);
            grpFirmwareSelect.TabIndex = 3;
            grpFirmwareSelect.TabStop = false;
            grpFirmwareSelect.Text = "Firmware Selection";

            // pictureBox1
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(13, 526);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(254, 54);
            this.pictureBox1.TabIndex = 14;
            this.pictureBox1.TabStop = false;

            // Main form
            AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(20, 20, 20);
            ClientSize = new System.Drawing.Size(446, 596);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(gbProgrammingStatus);
            this.Controls.Add(gbDownloadSelect);
            this.Controls.Add(grpFirmwareSelect);
            this.Controls.Add(gbVoiceSelect);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            MaximizeBox = false;
            Name = "Main";
            Text = "  Eldaro 717 USB Interface 1.0.1";
            gbProgrammingStatus.ResumeLayout(false);
            gbProgrammingStatus.PerformLayout();
            gbDownloadSelect.ResumeLayout(false);
            gbDownloadSelect.PerformLayout();
            gbVoiceSelect.ResumeLayout(false);
            gbVoiceSelect.PerformLayout();
            grpFirmwareSelect.ResumeLayout(false);
            grpFirmwareSelect.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion Initialization

        #endregion ComponentInitialization

        #region Private

        #region Device

        /// <summary>
        /// Calculates the high, mid and low address bytes from a 32-bit address
        /// </summary>
        /// <param name="add">32-bit address value</param>
        /// <param name="highAdd">Output high address value</param>
        /// <param name="midAdd">Output mid address value</param>
        /// <param name="lowAdd">Output low address value</param>
        private void GetAddressBytes(UInt32 add, ref byte highAdd, ref byte midAdd, ref byte lowAdd)
        {
            // Splits the low 24 bits into three bytes; bits above 23 are dropped. Example:
            // 0x123456 gives high 0x12, mid 0x34, low 0x56, and 0x01123456 gives the same bytes.
            highAdd = (byte)((add >> 16) & 0xFF);
            midAdd = (byte)((add >> 8) & 0xFF);
            lowAdd = (byte)(add & 0xFF);
        }
        /// <summary>
        /// Fills a byte array with the specified value
        /// </summary>
        /// <param name="value">Data to write to the buffer</param>
        /// <param name="dataAry">Reference to buffer</param>
        private void FillArray(Byte value, Byte[] dataAry)
        {
            // Overwrites every element; used to pad buffers with 0xFF.
            for (int i = 0; i < dataAry.Length; i++)
                dataAry[i] = value;
        }

        /// <summary>
        /// Detects if the device is present and configured properly based on VID and PID
        /// </summary>
        /// <returns>Returns true if device is detected and psoses proper VID and PID USB device properties</returns>
        private Boolean DetectDevice()
        {
            Boolean deviceFound = false;
            // Passed by reference to be filled with device paths; the scan below treats the first
            // null slot as the end of the list.
            String[] deviceList = new String[128];
            Guid guidValue = System.Guid.Empty;

            try
            {
                // search device guid list for Eldaro 717
                Hid.HidD_GetHidGuid(ref guidValue);
                if (myHid.FindDeviceFromGuid(guidValue, ref deviceList))
                {
                    // The first path containing both ID substrings wins, and its path is kept for
                    // OpenDevice.
                    for (int i = 0; i < deviceList.Length; ++i)
                    {
                        if (deviceList[i] != null)
                        {
                            if ((deviceList[i].Contains(VID)) && (deviceList[i].Contains(PID)))
                            {
                                deviceFound = true;
                                myDevicePathName = deviceList[i];
                                break;
                            }
                        }
                        else
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown to the user and counted as "not found", so the timer
                // turns the label red.
                MessageBox.Show(ex.Message);
                return false;
            }

            return deviceFound;
        }

        private void OpenDevice()
        {
            // Relies on the flag set by the last timer tick.
            if (!myDeviceDetected)
            {
                MessageBox.Show("OpenDevice called without device connected");
                return;
            }

            // Releases any handle left from an earlier download before the device is opened again.
            CloseDevice();
            hidHandle = Hid.CreateFile(myDevicePathName, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0x00, 0x00);
            // The buffer size is packet.Length, which is 38 on the first open or the report length
            // from a previous open.
            fileStreamDeviceData = new System.IO.FileStream(hidHandle, System.IO.FileAccess.ReadWrite, packet.Length, false);

            myHid.Capabilities = myHid.GetDeviceCapabilities(hidHandle);
            // After this resize every write sends a whole report-length buffer, whatever payload
            // length byte 5 declares.
            if (myHid.Capabilities.OutputReportByteLength > 0)
                packet = new byte[myHid.Capabilities.OutputReportByteLength];

            // Discards queued input reports, so the first ReadDataPacket returns the reply to the
            // first command sent.
            myHid.FlushQueue(hidHandle);

     
        }

        private void CloseDevice()
        {
            // Closes the stream before the handle it wraps.
            if (hidHandle != null && (!hidHandle.IsInvalid))
            {
                fileStreamDeviceData.Close();
                hidHandle.Close();
            }
        }

        private void ReadDataPacket()
        {
            // If this guard fails, packet keeps the command just built. Its byte 1 then matches
            // none of the command codes to CMD_ACK, so WriteCommandPacket returns false.
            if ((!myDeviceDetected) || (hidHandle == null))
            {
                MessageBox.Show("Read packet failed for bad handle or disconnected device");
                return;
            }

            if (fileStreamDeviceData.CanRead)
            {
                // Blocking read that replaces the sent command with the device's reply.
                fileStreamDeviceData.Read(packet, 0, packet.Length);
            }
        }

        private void WriteDataPacket()
        {
            if ((!myDeviceDetected) || (hidHandle == null))
            {
                MessageBox.Show("Send Packet failed for bad handle or disconnected device");
                return;
            }

            if (fileStreamDeviceData.CanWrite)
            {
                // Sends the entire buffer; bytes after the payload are whatever an earlier command
                // or reply left there.
                fileStreamDeviceData.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// Builds one command, sends it and waits for the reply. Example: CMD_PROGRAM_MEM_BLOCK at
        /// 0x001400 with 32 bytes gives 00 01 00 14 00 20 followed by the data, 38 bytes in all.
        /// The method returns true only if reply byte 1 equals CMD_ACK.
        /// </summary>
        private Boolean WriteCommandPacket(byte cmd, byte highAdd, byte midAdd, byte lowAdd, byte[] data)
        {
            packet[0] = 0x00;
            packet[1] = cmd;
            packet[2] = highAdd;
            packet[3] = midAdd;
            packet[4] = lowAdd;

            if (data == null)
                packet[5] = 0;
            else
            {
                // The length is stored in one byte; callers pass 0, 1, 6 or up to 32 bytes.
                packet[5] = (byte)data.Length;
                for( int i = 0; i < data.Length; i++)
                {
                    packet[i + 6] = data[i];
                }
            }

            WriteDataPacket();
            ReadDataPacket();

            if (packet[1] == CMD_ACK)
                return true;
            else
                return false;
        }
        #endregion Device

        #region Firmware

        /// <summary>
        /// Load an encrypted text file to extract the hex record set
        /// </summary>
        /// <param name="file">Intel.hex formatted file</param>
        /// <returns>Array to be parsed into an Intel.Hex32 structure</returns>
        private String[] LoadEncryptedRecordSet(String file)
        {
            String[] strAry;
            String[] recordAry;
            int numRecords;

            // prepare decryption engine
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // DES requires an 8-byte key and an 8-byte IV, which these 8-character ASCII strings
            // supply.
            des.Key = Encoding.ASCII.GetBytes("ABCDEFGH");
            des.IV = Encoding.ASCII.GetBytes("IJKLMNOP");

            // open streams to process text file
            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            // Decryption happens as ReadToEnd pulls bytes through this stream.
            CryptoStream cryptoStream = new CryptoStream(fileStream, des.CreateDecryptor(), CryptoStreamMode.Read);
            StreamReader streamReader = new StreamReader(cryptoStream);

            // split the file into the Intel Hex32 lines at each CR
            try
            {
                // Lines are separated by a lone CR. A line starting with any character other than
                // ':', including an LF left from a CRLF pair, is not counted as a record.
                strAry = streamReader.ReadToEnd().Split(new Char[] { (char)0x0d });
            }
            catch
            {
                // Releases the file before rethrowing; btnDownload_Click's catch around WriteImage
                // reports the failure.
                fileStream.Close();
                throw;
            }

            // close streams
            cryptoStream.Close();
            streamReader.Close();

            // count valid .oled records
            numRecords = 0;
            // The first pass counts records so the second can fill an array of exactly that size.
            for (int i = 0; i < strAry.Length; i++)
            {
                if ((strAry[i].Length > 0) && (strAry[i].Substring(0, 1) == ":"))
                    numRecords++;
            }

            // move only .oled records to a compact array
            recordAry = new String[numRecords];
            numRecords = 0;
            for (int i = 0; i < strAry.Length; i++)
            {
                if ((strAry[i].Length > 0) && (strAry[i].Substring(0, 1) == ":"))
                {
                    // Drops only the leading ':'. Example: ":10140000…" becomes "10140000…".
                    recordAry[numRecords] = strAry[i].Substring(1, (strAry[i].Length - 1));
                    numRecords++;
                }
            }

            return recordAry;
        }

        /// <summary>
        /// Load an unencrypted text file to extract the hex record set
        /// </summary>
        /// <param name="file">Intel.hex formatted file</param>
        /// <returns>Array to be parsed into an Intel.Hex32 structure</returns>
        private String[] LoadRecordSet(String file)
        {
            String[] strAry, recordAry;
            int numRecords;

            // open streams to process text file
            StreamReader streamReader = new StreamReader(file);

            // split the file into the Intel Hex32 lines
            strAry = streamReader.ReadToEnd().Split(new Char[] { (char)0x0a });

            // close streams
            streamReader.Close();

            // count valid .i32 records
            numRecords = 0;
            for (int i = 0; i < strAry.Length; i++)
            {
                if ((strAry[i].Length > 0) && (strAry[i].Substring(0, 1) == ":"))
                    numRecords++;
            }

            // move only .i32 records to a compact array
            recordAry = new String[numRecords];
            numRecords = 0;
            for (int i = 0; i < strAry.Length; i++)
            {
                if ((strAry[i].Length > 0) && (strAry[i].Substring(0, 1) == ":"))
                {
                    // Drops the leading ':' and the last character, the CR left when CRLF lines
                    // are split on LF. Example: ":00000001FF\r" becomes "00000001FF".
                    recordAry[numRecords] = strAry[i].Substring(1, (strAry[i].Length - 2));
                    numRecords++;
                }
            }

            return recordAry;
        }

        /// <summary>
        /// Parse a single Hex32 record into fields
        /// </summary>
        /// <param name="recordStr">text line taken from the hex32 record set</param>
        /// <returns>hex32 record parsed into separate fields</returns>
        private IntelHex32 ParseRecord(String recordStr)
        {
            // Consumes the string two hex digits at a time. Example: "10140000" followed by 32
            // data digits and 2 checksum digits gives dataSize 16, midAdd 0x14, lowAdd 0x00 and
            // recType 0. Non-hex text makes Byte.Parse throw, and a short string makes Substring
            // throw.
            IntelHex32 record = new IntelHex32();

            record.dataSize = Byte.Parse(recordStr.Substring(0,2), NumberStyles.HexNumber);
            record.data = new byte[record.dataSize];
            recordStr = recordStr.Remove(0, 2);
            record.midAdd = Byte.Parse(recordStr.Substring(0,2), NumberStyles.HexNumber);
            recordStr = recordStr.Remove(0, 2);
            record.lowAdd = Byte.Parse(recordStr.Substring(0, 2), NumberStyles.HexNumber);
            recordStr = recordStr.Remove(0, 2);
            // The upper address byte is always zero, so every record lands in the first 64 KB.
            record.highAdd = 0x00;
            record.recType = Byte.Parse(recordStr.Substring(0, 2), NumberStyles.HexNumber);
            recordStr = recordStr.Remove(0, 2);
            for (int i = 0; i < record.dataSize; i++)
            {
                record.data[i] = Byte.Parse(recordStr.Substring(0, 2), NumberStyles.HexNumber);
                recordStr = recordStr.Remove(0, 2);
            }
            record.checkSum = Byte.Parse(recordStr.Substring(0, 2), NumberStyles.HexNumber);
            recordStr = recordStr.Remove(0, 2);

            return record;
        }

        /// <summary>
        /// Open a .hex32 file, read raw records, extract flash information and return data in an Hex32 record array
        /// </summary>
        /// <param name="file">String with path to .hex32 file</param>
        /// <returns>Parsed IntelHex32 record array</returns>
        private IntelHex32[] ParseFile(String file)
        {
            String[] strAry;
            IntelHex32[] hex32Ary;

            // Records keep their file order, one struct per record.
            strAry = LoadEncryptedRecordSet(file);
            hex32Ary = new IntelHex32[strAry.Length];

            for (int i = 0; i < strAry.Length; i++)
            {
                hex32Ary[i] = ParseRecord(strAry[i]);
            }

            return hex32Ary;
        }

        private void WriteImage()
        {
            IntelHex32[] hex32Ary = ParseFile(firmwareFile);
            Queue<IntelHex32> recordQueue = new Queue<IntelHex32>();
            byte[] imgBuf = new byte[IMAGE_SIZE];

            #region Parse Intel Hex32 File Into Data Buffer

            // transfer records into a queue
            foreach( IntelHex32 record in hex32Ary)
            {
                // Only type 0 (data) records contribute to the image; all other record types are
                // dropped.
                if (record.recType == 0x00)
                    recordQueue.Enqueue(record);
            }

            // setup the fill buffer and fill it with 0xFF
            FillArray(0xFF, imgBuf);
            UInt32 imgPos = 0;

            // remove the firmware records from the queue and fill buffer with
            // data values
            while (recordQueue.Count > 0)
            {
                IntelHex32 record = recordQueue.Dequeue();
                
                // With highAdd always 0 this is midAdd*256+lowAdd. Example: mid 0x14, low 0x20
                // gives 0x1420. A record running past 0xFFFF throws IndexOutOfRangeException.
                imgPos = (UInt32)((record.highAdd * 4096) + (record.midAdd * 256) + record.lowAdd);

                for( uint i = 0; i < record.dataSize; i++)
                {
                    imgBuf[imgPos] = record.data[i];
                    imgPos++;
                }
            }

            #endregion Parse Intel Hex32 File Into Data Buffer

            #region Transfer Buffer To Eldaro 717 Program Memory

            // calculate number of 32-byte buffers and prepare for leftover bytes after buffers
            uint numBuffers = (imgPos - PRG_START_ADD) / BUFFER_SIZE;
            // Example: imgPos 0x1410 gives 0 full buffers and 16 leftover bytes.
            int numLastBytes = (int)(imgPos - PRG_START_ADD) % BUFFER_SIZE;
            byte[] dataBuf = new byte[BUFFER_SIZE];

            // send all full 32 byte data buffers
            uint add = PRG_START_ADD;
            uint progAdd = add;
            byte addH = 0, addM = 0, addL = 0;
            for( int i = 0; i < numBuffers; i++)
            {
                FillArray(0xFF, dataBuf);
                for (int j = 0; j < BUFFER_SIZE; j++)
                {
                    dataBuf[j] = imgBuf[add];
                    add++;
                }
                GetAddressBytes(progAdd, ref addH, ref addM, ref addL);
                // A missing ACK aborts the transfer; the IOException is caught in
                // btnDownload_Click.
                if (!WriteCommandPacket(CMD_PROGRAM_MEM_BLOCK, addH, addM, addL, dataBuf))
                    throw new IOException("Program memory block not acknowledged");
                // progAdd advances in step with add, so each block is sent to the address it was
                // read from.
                progAdd += BUFFER_SIZE;
            }

            // send last data buffer less than 32 bytes if remainder is positive
            if (numLastBytes > 0)
            {
                // The partial block is padded to 32 bytes with 0xFF, and all 32 bytes are sent.
                FillArray(0xFF, dataBuf);
                for (int i = 0; i < numLastBytes; i++)
                {
                    dataBuf[i] = imgBuf[add];
                    add++;
                }
                GetAddressBytes(progAdd, ref addH, ref addM, ref addL);
                if (!WriteCommandPacket(CMD_PROGRAM_MEM_BLOCK, addH, addM, addL, dataBuf))
                    throw new IOException("Program memory block not acknowledged");
            }

            #endregion Transfer Buffer To Eldaro 717 Program Memory


        }

        private void WriteMode(byte mode)
        {
            // The mode travels as a one-byte payload with a zero address.
            WriteCommandPacket(CMD_SET_MODE, 0, 0, 0, new byte[] { mode });
        }
        

        #endregion Firmware

        #region Voice

        /// <summary>
        /// Erase the selected voice memory bank (16 blocks of 64KB)
        /// </summary>
        private void EraseVoiceBank()
        {
            // Clears protection, then erases 16 blocks spaced 0x10000 apart. For bank 1, the
            // erases start at 0x100000, 0x110000 and so on up to 0x1F0000, covering the bank's
            // full 1 MB.
            byte addH = 0, addM = 0, addL = 0;
            uint add = memOffset;

            WriteCommandPacket(CMD_EEPROM_CLEAR_PROTECTION, 0, 0, 0, null);
            for (int i = 0; i < 16; i++)
            {
                GetAddressBytes(add, ref addH, ref addM, ref addL);
                WriteCommandPacket( CMD_ERASE_EEPROM_BLOCK, addH, addM, addL, null);
                add += IMAGE_SIZE;
            }
        }

        /// <summary>
        /// Read the stored voice bank count from the first memory page
        /// </summary>
        /// <returns>Number of sound banks</returns>
        private byte ReadVoiceBankCount()
        {
            // A 32-byte zero payload makes packet[5] equal 32. In the reply, packet[37] is data
            // byte 31, the last byte of the page, since the data begins at packet[6].
            byte[] data = new byte[BUFFER_SIZE];

            WriteCommandPacket(CMD_READ_EEPROM_PAGE, 0, 0, 0, data);
            return packet[37];
        }

        /// <summary>
        /// Write the count value to the last byte of the first memory page
        /// </summary>
        /// <param name="count">Number of sounds to register</param>
        private void WriteVoiceBankCount(byte count)
        {
            // Reads the first 64 bytes as two pages and sets byte 31 to the count. It then erases
            // block 0 and writes both pages back; only these 64 bytes are restored after the
            // erase.
            byte[] data1 = new byte[BUFFER_SIZE];
            byte[] data2 = new byte[BUFFER_SIZE];

            WriteCommandPacket(CMD_READ_EEPROM_PAGE, 0, 0, 0, data1);
            // The reply's page data starts at packet[6].
            for (int i = 0; i < BUFFER_SIZE; i++)
                data1[i] = packet[i + 6];
            data1[31] = count;
            WriteCommandPacket(CMD_READ_EEPROM_PAGE, 0, 0, 32, data2);
            for (int i = 0; i < BUFFER_SIZE; i++)
                data2[i] = packet[i + 6];
            WriteCommandPacket(CMD_EEPROM_CLEAR_PROTECTION, 0, 0, 0, null);
            // Both reads above must come before this erase, or the saved copies would hold erased
            // contents.
            WriteCommandPacket(CMD_ERASE_EEPROM_BLOCK, 0, 0, 0, null);
            WriteCommandPacket(CMD_WRITE_EEPROM_PAGE, 0, 0, 0, data1);
            WriteCommandPacket(CMD_WRITE_EEPROM_PAGE, 0, 0, 32, data2);
        }

        /// <summary>
        /// Write a voice's starting and ending memory location in the voice bank memory map
        /// </summary>
        /// <param name="index">Sound's position in the memory map</param>
        /// <param name="startAdd">Starting address of a sound's position in memory</param>
        /// <param name="endAdd">Ending address of a sound's position in memory</param>
        private void WriteVoiceMapEntry(int index, UInt32 startAdd, UInt32 endAdd)
        {
            byte addH = 0, addM = 0, addL = 0;
            // Map entries are 6 bytes each from the bank base. Example: index 2 in bank 1 lands at
            // 0x10000C. The 1024 bytes before voice data hold 170 entries (1020 bytes).
            uint add = (uint)((index * 6) + (memOffset));
            byte[] data6 = new byte[6];

            FillArray(0xFF, data6);
            GetAddressBytes(startAdd, ref addH, ref addM, ref addL);
            // Addresses are stored low byte first, the reverse of the packet header's high-first
            // order. Example: 0x100400 is stored as 00 04 10.
            data6[0] = addL;
            data6[1] = addM;
            data6[2] = addH;
            GetAddressBytes(endAdd, ref addH, ref addM, ref addL);
            data6[3] = addL;
            data6[4] = addM;
            data6[5] = addH;
            GetAddressBytes(add, ref addH, ref addM, ref addL);
            if (!WriteCommandPacket(CMD_WRITE_EEPROM_PAGE, addH, addM, addL, data6))
                throw new IOException("Voice memory map entry not acknowledged");
        }

        /// <summary>
        /// Write a voice file (.pcm) to the selected memory bank
        /// </summary>
        /// <param name="file">Path to the sound file (.pcm)</param>
        /// <param name="add">Starting address in the memory bank where the file is written</param>
        /// <returns>Length in bytes of the sound file</returns>
        private long WriteVoiceFile(String file, uint add)
        {
            BinaryReader reader;
            try
            {
                // An open failure is shown, then rethrown so the caller's catch reports the file
                // as failed.
                reader = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                throw;
            }

            long length = reader.BaseStream.Length;
            // Example: a 100-byte file gives 3 full blocks (96 bytes) and a 4-byte final packet.
            long numBlocks = length / BUFFER_SIZE;
            byte[] data32 = new byte[BUFFER_SIZE];
            byte addH = 0, addM = 0, addL = 0;

            try
            {
                for (int i = 0; i < numBlocks; i++)
                {
                    for (int j = 0; j < BUFFER_SIZE; j++)
                        data32[j] = reader.ReadByte();
                    GetAddressBytes(add, ref addH, ref addM, ref addL);
                    if (!WriteCommandPacket(CMD_WRITE_EEPROM_PAGE, addH, addM, addL, data32))
                        throw new IOException("Voice memory page not acknowledged");
                    add += BUFFER_SIZE;
                    // Lets the form process events during long transfers, so Cancel clicks, status
                    // text and timer ticks can run between pages.
                    Application.DoEvents();
                }

                // For a length that is an exact multiple of 32, the remainder is 0 and a packet
                // with length byte 0 is still sent.
                long remainder = reader.BaseStream.Length % BUFFER_SIZE;
                byte[] dataLast = new byte[remainder];
                for (int i = 0; i < remainder; i++)
                    dataLast[i] = reader.ReadByte();
                GetAddressBytes(add, ref addH, ref addM, ref addL);
                if (!WriteCommandPacket(CMD_WRITE_EEPROM_PAGE, addH, addM, addL, dataLast))
                    throw new IOException("Voice memory page not acknowledged");
            }
            finally
            {
                // Cleanup, relinquish all resources
                reader.Close();
            }

            // The caller adds this length to memAdd, so files are packed back to back without
            // alignment.
            return length;
        }

        private void OpenVoiceConfig(String file)
        {
            int index;
            String phraseFile = "";
            XmlTextReader voiceConfigReader = new XmlTextReader(file);
            // Stops the reader from resolving external resources named in the document.
            voiceConfigReader.XmlResolver = null;

            // Each call replaces the list, so only the most recently browsed config is used.
            voiceFileList = new List<String>();
            while (voiceConfigReader.Read())
            {
                if ((voiceConfigReader.NodeType == XmlNodeType.Element) && (voiceConfigReader.Name == "phrase"))
                {
                    // ReadToFollowing searches forward through the document, finding the next
                    // index and file elements after the phrase start.
                    voiceConfigReader.ReadToFollowing("index");
                    index = voiceConfigReader.ReadElementContentAsInt();
                    voiceConfigReader.ReadToFollowing("file");
                    phraseFile = voiceConfigReader.ReadString();
                    // Insert needs an index from 0 to the current Count, otherwise it throws
                    // ArgumentOutOfRangeException. Example: indexes 0, 1, 2 in document order keep
                    // that order, while 0 then 0 puts the second file first.
                    voiceFileList.Insert(index, phraseFile);
                }
            }

            voiceConfigReader.Close();
        }
        #endregion Voice

        #endregion Private

        #region Event Handler

        private void btnBrowseFirmware_Click(object sender, EventArgs e)
        {
            // The same dialog is shared with voice browsing, so the filter is reset on each use.
            openFileDialog1.Filter = "oled files (*.oled)|*.oled";
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                firmwareFile = openFileDialog1.FileName;
                tbFirmwareFile.Text = firmwareFile;
                cbFirmware.Checked = true;
                tbStatus.AppendText("Opened: " + firmwareFile + "\r\n");
            }
        }

        private void btnBrowseVoice_Click(object sender, EventArgs e)
        {
            openFileDialog1.Filter = "xml files (*.xml)|*.xml";
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                voiceConfigFile = openFileDialog1.FileName;
                tbVoiceFile.Text = voiceConfigFile;
                // The XML is parsed here, not at download time, so later edits to it take effect
                // only after browsing again. A parse error propagates out of this handler.
                OpenVoiceConfig(voiceConfigFile);
                rbBank1.Checked = true;
                cbVoice.Checked = true;
                tbStatus.AppendText("Opened: " + voiceConfigFile + "\r\n");
            }
        }

        /// <summary>
        /// Runs every 500 ms, including during voice transfers because of DoEvents, and keeps
        /// myDeviceDetected current.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Attempt to find device at VID and PID
            myDeviceDetected = DetectDevice();
            if (myDeviceDetected)
            {
                lblBoardDetected.BackColor = System.Drawing.Color.ForestGreen;
                lblBoardDetected.ForeColor = System.Drawing.Color.White;
                lblBoardDetected.Text = "Eldaro Board Detected";
            }
            else
            {
                lblBoardDetected.BackColor = System.Drawing.Color.DarkRed;
                lblBoardDetected.ForeColor = System.Drawing.Color.White;
                lblBoardDetected.Text = "Eldaro Board Not Detected!";
            }

        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            tbStatus.Clear();
        }

        /// <summary>
        /// Bank bases are 1 MB apart, matching the 16 × 64 KB erased by EraseVoiceBank.
        /// </summary>
        private void rbBank1_CheckedChanged(object sender, EventArgs e)
        {
            memOffset = 0x100000;
        }

        private void rbBank2_CheckedChanged(object sender, EventArgs e)
        {
            memOffset = 0x200000;
        }

        private void rbBank3_CheckedChanged(object sender, EventArgs e)
        {
            memOffset = 0x300000;
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            DateTime start = System.DateTime.Now;
            
            tbStatus.AppendText("Programming board . . .\r\n");

            // check to see if the device is connected
            if (!myDeviceDetected)
            {
                tbStatus.AppendText("Programming failed: board not detected!\r\n");
                return;
            }

            // Stops a second download from starting while DoEvents lets clicks through.
            btnDownload.Enabled = false;

            // A system device needs to be opened regardless of the operation requested 
            OpenDevice();

            // Programming mode is set before any writes; each early return below sends RUN_MODE
            // and closes the device first.
            WriteMode(PROG_MODE);

            #region Firmware

            // check to see if the firmware checkbox is checked
            if (cbFirmware.Checked)
            {
                if (firmwareFile == null)
                {
                    tbStatus.AppendText("Programming failed: firmware file not selected!\r\n");
                    WriteMode(RUN_MODE);
                    CloseDevice();
                    btnDownload.Enabled = true;
                    return;
                }

                // A Cancel click made any time beforehand, even while idle, is acted on here.
                if (cancelDownloadFlag)
                {
                    cancelDownloadFlag = false;
                    tbStatus.AppendText("Programming was canceled by user\r\n");
                    WriteMode(RUN_MODE);
                    CloseDevice();
                    // Re-enables the button that btnCancelDownload_Click disabled.
                    btnCancelDownload.Enabled = true;
                    btnDownload.Enabled = true;
                    return;
                }

                tbStatus.AppendText("    writing firmware . . . ");
                try
                {
                    WriteImage();
                }
                catch
                {
                    tbStatus.AppendText("failed!\r\n");
                    tbStatus.AppendText("Programming firmware failed!\r\n");
                    WriteMode(RUN_MODE);
                    CloseDevice();
                    btnDownload.Enabled = true;
                    return;
                }
                tbStatus.AppendText("completed\r\n");
            }

            #endregion Firmware

            #region Voice Banks

            // check to see if the voice banks has been selected
            if (cbVoice.Checked)
            {
                if (voiceConfigFile == null)
                {
                    tbStatus.AppendText("Programming failed: voice file not selected!\r\n");
                    WriteMode(RUN_MODE);
                    CloseDevice();
                    btnDownload.Enabled = true;
                    return;
                }

                // erase the bank
                tbStatus.AppendText("Erasing voice memory bank . . . ");
                EraseVoiceBank();
                tbStatus.AppendText("completed\r\n");

                // +1024 byte offset is so reserved area will not get corrupted
                memAdd = memOffset + 0x400;

                // parse voice .xml and download to selected voice bank
                for (int i = 0; i < voiceFileList.Count; i++)
                {
                    if (cancelDownloadFlag)
                    {
                        cancelDownloadFlag = false;
                        tbStatus.AppendText("Programming was canceled by user\r\n");
                        WriteMode(RUN_MODE); 
                        CloseDevice();
                        btnCancelDownload.Enabled = true;
                        btnDownload.Enabled = true;
                        return;
                    }

                    tbStatus.AppendText("writing voice file " + (i + 1) + " of " + voiceFileList.Count + " . . . ");
                    try
                    {
                        // File names from the XML are taken relative to the XML file's folder.
                        voicePath = Path.GetDirectoryName(voiceConfigFile) + "\\" + voiceFileList[i];
                        startAdd = memAdd;
                        memAdd += (uint)WriteVoiceFile(voicePath, memAdd);
                        // The end address is inclusive. Example: 100 bytes written at 0x100400 end
                        // at 0x100463, and the next file starts at 0x100464.
                        endAdd = memAdd - 1;
                        // The entry index is the file's position in voiceFileList.
                        WriteVoiceMapEntry(i, startAdd, endAdd);
                    }
                    catch
                    {
                        tbStatus.AppendText("failed!\r\n");
                        tbStatus.AppendText("Programming voice file failed!\r\n");
                        WriteMode(RUN_MODE); 
                        CloseDevice();
                        btnDownload.Enabled = true;
                        return;
                    }
                    tbStatus.AppendText("completed\r\n");
                }

                // record a marker value for the selected memory bank
                switch (memOffset)
                {
                    case 0x100000:
                        WriteVoiceBankCount(100);
                        break;
                    case 0x200000:
                        WriteVoiceBankCount(110);
                        break;
                    case 0x300000:
                        WriteVoiceBankCount(111);
                        break;
                    default:
                        break;
                }
            }

            #endregion Voice Banks

            WriteMode(RUN_MODE);

            // A system device needs to be closed where done interfacing
            CloseDevice();

            btnDownload.Enabled = true;

            // calculate elapsed time
            TimeSpan elapsedTime = System.DateTime.Now.Subtract(start);
            // Truncates to whole seconds.
            Int64 seconds = elapsedTime.Ticks / TimeSpan.TicksPerSecond;
            tbStatus.AppendText("Programming completed in " + seconds + " seconds\n");
        }

        private void btnCancelDownload_Click(object sender, EventArgs e)
        {
            // Takes effect only at the next checkpoint in btnDownload_Click; during voice writes
            // that is before the next file.
            cancelDownloadFlag = true;
            btnCancelDownload.Enabled = false;
        }

        #endregion Event Handler
    }

}
