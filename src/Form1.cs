/*
 * Finds a device on one of the serial ports and sends it a firmware file. A 20 ms timer drives the
 * search: autoConnect opens the first port and sends a handshake, and timer1_Tick reads the reply.
 * If no known hardware ID arrives in about 11 ticks, it closes that port and probes the next one.
 * Once a file is chosen, uploadFirmwareBtn_Click runs uploadFirmware on the open port: handshake,
 * size frame and 16-byte data frames, each resent until the expected reply, then one reboot
 * command. All frames and replies pass through the shared byteArray, whose first two bytes are a
 * command and its bitwise complement.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;

namespace ElveTo
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Holds the firmware image. btnFindFirmware_Click replaces this initial buffer with the
        /// file's bytes, and uploadFirmware sends exactly Length bytes of it, padded to a multiple
        /// of 16.
        /// </summary>
        private byte[] firmwareStore = new byte[256000]; 
        private int newFirmwareToUpdate = 0;
        private int updateState = 0;

        /// <summary>
        /// 1 while ports are being probed. timer1_Tick reads handshake replies and switches ports
        /// only while it is 1, and sets it to 0 when a known ID answers or the port list runs out.
        /// </summary>
        private int autoSearchForCom = 0;
        private byte[] serialArray = new byte[100];
        /// <summary>
        /// Set to 1 by a recognised handshake reply. While it is 1, the port-switching branch of
        /// timer1_Tick no longer runs, so the found port stays open.
        /// </summary>
        private int comPortFound = 0;
        private int firmwareFileLoaded = 0;
        /// <summary>
        /// Tick counter reused for two waits in timer1_Tick: the reply window of each probed port
        /// and the delay before a new search. Each path resets it to 0.
        /// </summary>
        private int timeCountCheck = 0;
        /// <summary>
        /// Index into ports of the next port to open. It is incremented as each port is tried, so
        /// it equals the number of ports already tried.
        /// </summary>
        private int portToCheck = 0;
        /// <summary>
        /// Number of names in ports, counted by autoConnect; probing stops once portToCheck reaches
        /// it.
        /// </summary>
        private int portNumbers = 0;
        /// <summary>
        /// While this is 1, timer1_Tick starts a new search whenever the port is closed.
        /// uploadFirmware sets it to 0 after the reboot step.
        /// </summary>
        private int reconnect = 1; 
        /// <summary>
        /// Set by uploadFirmwareBtn_Click after each upload attempt, whether it finished or timed
        /// out. backgroundWorker1_DoWork runs uploadFirmware when it is 1 and then clears it.
        /// </summary>
        private int uploadNewFirmwareFlag = 0;
        /// <summary>
        /// Set from the chosen file's extension by btnFindFirmware_Click: 1 or 2 for the two
        /// extensions it tests, 0 for any other.
        /// </summary>
        private int firmwareSelected = 0;
        /// <summary>
        /// Hardware group taken from the handshake ID: 1 for IDs 50 to 60, 2 for 65, 3 for the
        /// other recognised IDs.
        /// </summary>
        private int hardwareTypeDetected = 0; 

        /// <summary>
        /// Command and reply codes of the serial protocol. Each is sent or received as the first
        /// byte of a frame and followed by its complement (value XOR 0xFF), for example 0x90 then
        /// 0x6F.
        /// </summary>
        private const byte USB_TRANSFER_SHAKE = (0x90);
        private const byte USB_TRANSFER_ACK = (0x91);
        private const byte USB_TRANSFER_NACK = (0x92);
        private const byte USB_TRANSFER_FIRMWARE = (0x10);
        private const byte USB_TRANSFER_SIZE = (0x11);
        private const byte USB_TRANSFER_NEXT = (0x12);
        private const byte USB_TRANSFER_CMD_CRC_ERR = (0x14);
        private const byte USB_TRANSFER_UNKNOWN = (0xAE);
        private const byte USB_TRANSFER_REBOOT = (0x82);
        private const byte USB_FLASH_ERR = (0x7E);
        private const byte USB_CRC_OK = (0x21);
        private const byte USB_CRC_ERR = (0x22);
        /// <summary>
        /// Milliseconds waitForReply waits for the first reply byte before it throws.
        /// </summary>
        private const int REPLY_TIMEOUT = 10000;

        /// <summary>
        /// Shared buffer for both directions. Each exchange writes its frame from here (2 to 19
        /// bytes), then bufferClear wipes it before readSerialString fills it with the reply, so
        /// the frame must be written before the clear.
        /// </summary>
        byte[] byteArray = new byte[30];

        /// <summary>
        /// Zeroes the buffer so bytes from an earlier frame or reply cannot pass as part of the
        /// next reply. With nothing read, bytes 0 and 1 are both 0, and VerifyCrc fails because 0
        /// XOR 0xFF is 0xFF.
        /// </summary>
        private void bufferClear()
        {
            for (int a = 0; a < 30; a++) byteArray[a] = 0; 
        }

        /// <summary>
        /// Port names from the last enumeration in autoConnect, indexed by portToCheck.
        /// </summary>
        private string[] ports;
        

        /// <summary>
        /// Copies every byte already received into byteArray, keeping the first 30 and reading and
        /// discarding the rest, so the input buffer ends empty. It reads only what has arrived;
        /// bytes that come later stay for the next call. Read errors are swallowed, leaving
        /// whatever was stored so far.
        /// </summary>
        private void readSerialString()   
        {
            int i = 0;
            try
            {
                while (serialPort1.BytesToRead > 0)
                {
                    if(i < 30) byteArray[i++] = (byte)serialPort1.ReadByte();
                    else serialPort1.ReadByte(); 
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Waits for the first byte of a reply. A device that stays silent for REPLY_TIMEOUT ms
        /// ends the update with a TimeoutException, which uploadFirmwareBtn_Click reports.
        /// </summary>
        private void waitForReply()
        {
            // Polls without sleeping on the calling thread. When called from the button handler,
            // the form handles no input or painting until a byte arrives or the deadline passes.
            DateTime end = DateTime.Now.AddMilliseconds(REPLY_TIMEOUT);
            while (serialPort1.BytesToRead < 1)
                if (DateTime.Now > end) throw new TimeoutException();
        }

        /// <summary>
        /// Checks that byte 1 of a reply is the complement of byte 0, for example 0x91 followed by
        /// 0x6E. Only these two bytes are compared.
        /// </summary>
        private bool VerifyCrc()
        {
            if (byteArray[1] == (byte)(byteArray[0] ^ 0xff)) return true;
            else return false;
        }

        /// <summary>
        /// Starts a search: enumerates the ports, opens the first one, sends the handshake frame
        /// followed by the line "$BOOT", then arms the tick-driven search. With no ports, the index
        /// into the empty array throws after portToCheck has already become 1. The exception is
        /// swallowed, and the next probe step in timer1_Tick finds no more ports and reports
        /// "Nothing found". An Open failure is swallowed the same way, and the timer later moves on
        /// to the next port.
        /// </summary>
        private void autoConnect()
        {
            string[] ports = SerialPort.GetPortNames();
            portNumbers = 0;
            portToCheck = 0;
            // Counts the names one by one, giving the same value as ports.Length.
            foreach (string port in ports) portNumbers++;
            this.ports = ports;
            try
            {
                serialPort1.BaudRate = 115200;
                // Post-increment: portToCheck now names the next port for timer1_Tick to try.
                serialPort1.PortName = this.ports[portToCheck++];
                serialPort1.Open();
                // Handshake frame: 0x90 and its complement 0x6F.
                byteArray[0] = USB_TRANSFER_SHAKE;
                byteArray[1] = (byte)(byteArray[0] ^ 0xff);
                serialPort1.Write(byteArray, 0, 2); 
                serialPort1.WriteLine("$BOOT");
            }
            catch { }
            // Restarts the reply window and turns on the reply checks in timer1_Tick.
            timeCountCheck = 0;
            autoSearchForCom = 1;
        }

        /// <summary>
        /// Runs every 20 ms on the UI thread. While a search is running, it reads any handshake
        /// reply on the open port. After about 11 ticks without a known ID it moves to the next
        /// port, and after the last port it stops. Otherwise, when the port is closed and reconnect
        /// is 1, it counts ticks and starts a new search at 35.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (autoSearchForCom == 1)
            {
                if (serialPort1.IsOpen)
                {
                    // Clears first, so a tick with no new data leaves zeros, which fail VerifyCrc
                    // and match no ID.
                    bufferClear();
                    readSerialString();
                    if (VerifyCrc())
                    {
                        if (byteArray[0] == USB_TRANSFER_SHAKE)
                        {
                            // Byte 2 is the hardware ID. Every recognised ID stops the search,
                            // keeps this port open and sets hardwareTypeDetected. An ID not listed
                            // here leaves the search running, so the port is closed at the end of
                            // its reply window. Example: reply 0x90 0x6F 0x41 is ID 65 and gives
                            // type 2.
                            if (byteArray[2] == 50)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0; 
                                SerialOutBox.Text = "MicroRx connected \n";
                                lblRestarted.Text = "MicroRx ready for firmware";
                                hardwareTypeDetected = 1;  
                            }
                            if (byteArray[2] == 51)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0; 
                                SerialOutBox.Text = "CopterRx connected \n";
                                lblRestarted.Text = "CopterRx ready for firmware";
                                hardwareTypeDetected = 1;  
                            }
                            if (byteArray[2] == 52)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "AdvancedRx connected \n";
                                lblRestarted.Text = "AdvancedRx ready for firmware";
                                hardwareTypeDetected = 1;  
                            } 
                            if (byteArray[2] == 53)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "NanoRx UFL connected \n";
                                lblRestarted.Text = "NanoRx UFL ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 54)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0; 
                                SerialOutBox.Text = "NanoRx connected \n";
                                lblRestarted.Text = "NanoRx ready for firmware";
                                hardwareTypeDetected = 1;  
                            }
                            if (byteArray[2] == 55)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0; 
                                SerialOutBox.Text = "MicroRx 2.0 connected \n";
                                lblRestarted.Text = "MicroRx 2.0 ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 56)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "MicroRx 2.0 connected \n";
                                lblRestarted.Text = "MicroRx 2.0 ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 57)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "MicroRx HP, 900 MHz connected \n";
                                lblRestarted.Text = "MicroRx HP, 900 MHz ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 58)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "MicroRx HP, 433 MHz connected \n";
                                lblRestarted.Text = "MicroRx HP, 433 MHz ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 59)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "MicroRx 900 MHz connected \n";
                                lblRestarted.Text = "MicroRx 900 MHz ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 60)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "MicroRx HP, 433 MHz connected \n";
                                lblRestarted.Text = "MicroRx HP, 433 MHz ready for firmware";
                                hardwareTypeDetected = 1;
                            }
                            if (byteArray[2] == 65)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "V3 TX connected \n";
                                lblRestarted.Text = "V3 TX ready for firmware";
                                hardwareTypeDetected = 2;
                            }
                            if (byteArray[2] == 72)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim basic connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 73)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim adv. connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 74)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim adv. connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 75)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim adv. connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 76)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim adv. connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 77)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim adv. connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 78)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 Slim adv. connected \n";
                                lblRestarted.Text = "V3 Slim TX ready for firmware";
                                hardwareTypeDetected = 3;
                            }

                            if (byteArray[2] == 82 || byteArray[2] == 83)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo OSD connected \n";
                                lblRestarted.Text = "OSD ready for firmware";
                                hardwareTypeDetected = 3;
                            }

                            if (byteArray[2] == 93)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 12 ch RX connected \n";
                                lblRestarted.Text = "Adv. RX ready for fimrware update";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 94)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo V3 12 ch RX connected \n";
                                lblRestarted.Text = "Adv. RX ready for fimrware update";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 100)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo Pro TX - connected \n";
                                lblRestarted.Text = "DalteNo Pro TX ready for fimrware update";
                                hardwareTypeDetected = 3;
                            }
                            if (byteArray[2] == 110)
                            {
                                comPortFound = 1;
                                autoSearchForCom = 0;
                                SerialOutBox.Text = "DalteNo Pro RX - connected \n";
                                lblRestarted.Text = "DalteNo Pro RX ready for fimrware update";
                                hardwareTypeDetected = 3;
                            }
                        }
                    }
                    else if (byteArray[0] == 0x42 && byteArray[1] == 0x4f && byteArray[2] == 0x4f && byteArray[3] == 0x54)
                    {
                        // Reached when the reply fails the complement check but its first four
                        // bytes match this fixed sequence. Only the messages change, so unless a
                        // handshake arrives within the reply window, this port is closed and the
                        // next one probed.
                        SerialOutBox.Text += "Hardware restarted for firmware-update";
                        lblRestarted.Text = "Hardware found, restarted to accept new firmware. Reconnecting...";
                    }
                }
            }

            // The post-increment compares the old value. If only this test advances the counter,
            // it first holds on the 11th tick after a reset, about 220 ms at 20 ms per tick.
            if (autoSearchForCom == 1 && comPortFound == 0 && timeCountCheck++ >= 10)
            {
                timeCountCheck = 0;
               
                // Closes the port whose window has ended before the next name is set, because
                // PortName cannot be changed while the port is open.
                if (portToCheck < portNumbers)
                {
                    serialPort1.Close();
                    try
                    {
                        serialPort1.BaudRate = 115200;
                        serialPort1.PortName = this.ports[portToCheck++];
                        serialPort1.Open();
                        // These 500 ms limits apply to later writes and reads on this port object,
                        // including during an upload. The first port opened by autoConnect uses
                        // whatever values the object held before.
                        serialPort1.WriteTimeout = 500;
                        serialPort1.ReadTimeout = 500; 
                        byteArray[0] = USB_TRANSFER_SHAKE;
                        byteArray[1] = (byte)(byteArray[0] ^ 0xff);
                        serialPort1.Write(byteArray, 0, 2);  
                        serialPort1.WriteLine("$BOOT");
                    }
                    catch { }
                    timeCountCheck = 0;
                }
                else
                {
                    // All ports were tried without a known ID: closes the last one and ends the
                    // search. With reconnect still 1, the closed port lets the reconnect branch
                    // start a new search on later ticks.
                    try
                    {
                        this.serialPort1.Close(); 
                        autoSearchForCom = 0;
                        SerialOutBox.Text += "\nNothing found";
                    }
                    catch { }
                }
            }
            else if (serialPort1.IsOpen == false && reconnect == 1)
            {
                timeCountCheck++;
                // At 20 ms per tick, 35 ticks is about 0.7 s between the port closing and the next
                // search.
                if (timeCountCheck >= 35)// 35
                {
                    // Replaces the log text, so earlier messages are cleared at each new search.
                    SerialOutBox.Text = "Searching for DalteNo hardware... \n\n";
                    autoConnect();
                    timeCountCheck = 0;
                }
            }
        }


        public Form1()
        {
            InitializeComponent();
        }

        private void ConBtn_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs the whole update on the calling thread. The handshake is repeated until a known ID
        /// answers, and the size frame until the device acks it. Each 16-byte packet is repeated
        /// until it is reported correct. A reboot command follows, then the port is closed and
        /// automatic reconnecting stops. Every step waits until at least one reply byte has
        /// arrived, and gives up after REPLY_TIMEOUT ms of silence.
        /// </summary>
        private void uploadFirmware()
        {
            int loop = 0; 

            newFirmwareToUpdate = 1; 

            int firmWareSize = 0;
            // Discards bytes still buffered, such as leftover handshake replies from the search,
            // so the first reply read below answers this handshake.
            while(serialPort1.BytesToRead > 0)  
            {
                serialPort1.ReadByte();
            }

            loop = 0;
            // Resends the handshake until a reply with a recognised ID passes VerifyCrc. A wrong
            // ID, an error code or a failed complement check sends it again; in the last case the
            // message box blocks until it is closed. Apart from exceptions such as the reply
            // timeout, only a recognised ID ends the loop.
            while (loop == 0) // Send update request
            {
                {
                    byteArray[0] = USB_TRANSFER_SHAKE;
                    byteArray[1] = (byte)(byteArray[0] ^ 0xff);
                    serialPort1.Write(byteArray, 0, 2);

                    bufferClear();
                    // Clear, wait, read: waitForReply guarantees only the first byte, and
                    // readSerialString takes whatever has arrived by then.
                    waitForReply();
                    readSerialString();
                    if (VerifyCrc())
                    {
                        // Byte 0 of a reply that passes the check selects the outcome: either the
                        // handshake code with an ID in byte 2, or an error code.
                        switch (byteArray[0])
                        {
                            case USB_TRANSFER_SHAKE:
                                // Same ID list as in timer1_Tick, but here an ID only ends the
                                // loop; hardwareTypeDetected is not changed.
                                if (byteArray[2] == 50)
                                {
                                    SerialOutBox.Text += "MicroRx responding - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 51)
                                {
                                    SerialOutBox.Text += "CopterRx responding - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 52)
                                {
                                    SerialOutBox.Text += "AdvancedRX responding - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 53)
                                {
                                    SerialOutBox.Text += "NanoRx UFL responding - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 54)
                                {
                                    SerialOutBox.Text += "NanoRx MMCX responding - correct ID\n";
                                    loop = 1;
                                } 
                                else if (byteArray[2] == 55)
                                {
                                    SerialOutBox.Text += "DalteNo MicroRx - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 56)
                                {
                                    SerialOutBox.Text += "DalteNo MicroRx - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 57)
                                {
                                    SerialOutBox.Text += "DalteNo MicroRx HP - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 58)
                                {
                                    SerialOutBox.Text += "DalteNo MicroRx HP - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 59)
                                {
                                    SerialOutBox.Text += "DalteNo MicroRx - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 60)
                                {
                                    SerialOutBox.Text += "DalteNo MicroRx - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 65)
                                {
                                    SerialOutBox.Text += "V3 TX responding - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 72)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Basic - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 73)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Advanced - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 74)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Advanced - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 75)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Advanced - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 76)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Advanced - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 77)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Advanced - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 78)
                                {
                                    SerialOutBox.Text += "DalteNo V3 Slim Advanced - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 93)
                                {
                                    SerialOutBox.Text += "DalteNo V3 12 ch RX - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 94)
                                {
                                    SerialOutBox.Text += "DalteNo V3 12 ch RX - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 82 || byteArray[2] == 83)
                                {
                                    SerialOutBox.Text += "DalteNo OSD responding - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 100)
                                {
                                    SerialOutBox.Text += "DalteNo Pro TX - correct ID\n";
                                    loop = 1;
                                }
                                else if (byteArray[2] == 110)
                                {
                                    SerialOutBox.Text += "DalteNo Pro RX - correct ID\n";
                                    loop = 1;
                                }
                                else SerialOutBox.Text += "Wrong hardware ID\n";
                                break;

                            case USB_CRC_ERR:
                                SerialOutBox.Text += "Crc error...\n";
                                break;

                            case USB_TRANSFER_CMD_CRC_ERR:
                                SerialOutBox.Text += "transfer error...\n";
                                break;

                            default:
                                SerialOutBox.Text += "unknown error...\n";
                                break;
                        }
                    }
                    else
                    {
                        SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                        MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                    }  
                }
            }
           
            loop = 0;
            // firmwareStore holds exactly the file's bytes, so this is the file size. An empty
            // file gives 0, and no data frames are sent.
            firmWareSize = firmwareStore.Length;
            // Repeats until the device acks. A NACK, a CRC error code or any other reply sends the
            // same frame again.
            while (loop == 0) // Send firmware size + request update 
            {
                // Size frame, 7 bytes: command, complement, size as 4 bytes with the low byte
                // first, then the XOR of those 4. Example: 70000 is 0x00011170, sent as 0x10 0xEF
                // 0x70 0x11 0x01 0x00 0x60.
                byteArray[0] = USB_TRANSFER_FIRMWARE;
                byteArray[1] = (byte)(byteArray[0] ^ 0xff);
                byteArray[2] = Convert.ToByte((firmWareSize >> 0) % 256);
                byteArray[3] = Convert.ToByte((firmWareSize >> 8) % 256);
                byteArray[4] = Convert.ToByte((firmWareSize >> 16) % 256);
                byteArray[5] = Convert.ToByte((firmWareSize >> 24) % 256);
                byteArray[6] = Convert.ToByte(byteArray[2] ^ byteArray[3] ^ byteArray[4] ^ byteArray[5]);
                // Logged on each attempt, so every resend adds a line.
                SerialOutBox.Text += "Firmware update request sent\n";
                serialPort1.Write(byteArray, 0, 7);

                bufferClear();
                waitForReply();
                readSerialString();
                if (VerifyCrc())
                {
                    switch (byteArray[0])
                    {
                        case USB_TRANSFER_ACK:
                            loop = 1;
                            SerialOutBox.Text += "Transfer accepted\n";
                            lblRestarted.Text = "Transfer accepted";
                            break;

                        case USB_TRANSFER_NACK:
                            SerialOutBox.Text += "Receiver refused update\n";
                            break;

                        case USB_TRANSFER_CMD_CRC_ERR:
                            SerialOutBox.Text += "Crc error, resending\n";
                            break;

                        case USB_CRC_ERR:
                            SerialOutBox.Text += "Crc error, resending\n";
                            break;

                        default:
                            SerialOutBox.Text += "Communication error...\n";
                            break;
                    }
                }
                else
                {
                    SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                    MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                }
            }


            // Frame: 0x12, its complement 0xED, 16 firmware bytes from offset j (0xFF, erased flash,
            // past the end of the file), then 0xFF XORed with those 16 bytes. Sixteen identical
            // bytes cancel out, so they give a check byte of 0xFF.
            for (int j = 0; j < firmWareSize; j += 16)   // Send next paket
            {
                int i1;
                loop = 0;
                // Each frame is resent until the device answers USB_CRC_OK. Every other reply,
                // including a flash-write error, sends the same 16 bytes again.
                while (loop == 0)
                {
                    byteArray[0] = USB_TRANSFER_NEXT;
                    byteArray[1] = (byte)(byteArray[0] ^ 0xff);
                    byteArray[18] = 0xff;
                    for (i1 = 2; i1 < 18; i1++)
                    {
                        // Positions past the end of the file become 0xFF. Example: a 100-byte file
                        // is sent in 7 frames, j = 0 to 96; the last frame holds bytes 96 to 99
                        // and 12 bytes of 0xFF.
                        byteArray[i1] = (j + (i1 - 2) < firmWareSize) ? firmwareStore[j + (i1 - 2)] : (byte)0xFF;
                        byteArray[18] = Convert.ToByte((byteArray[18] ^ byteArray[i1]));
                    }
                    // 19 bytes: command, complement, 16 data bytes and the check byte.
                    serialPort1.Write(byteArray, 0, 19);

                    bufferClear();
                    waitForReply();
                    readSerialString();
                    if (VerifyCrc())
                    {
                        switch (byteArray[0])
                        {
                            case USB_CRC_ERR:
                                SerialOutBox.Text += "Crc error, resending...\n";
                                break;

                            // Only this reply lets the for loop advance j to the next 16 bytes.
                            case USB_CRC_OK:
                                loop = 1;
                                break;

                            case USB_TRANSFER_NACK:
                                SerialOutBox.Text += "Receive error, not ready\n";
                                break;

                            case USB_TRANSFER_CMD_CRC_ERR:
                                SerialOutBox.Text += "Crc error, resending...\n";
                                break;

                            case USB_FLASH_ERR:
                                SerialOutBox.Text += "Error writing firmware\n";
                                break;

                            default:
                                SerialOutBox.Text += "Unexpected response\n";
                                break;
                        }
                    }
                    else
                    {
                        SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                        MessageBox.Show("An error in CRC was detected,\nplease restart the update");
                    }

                    // Progress comes from the frame's start offset and is updated after every
                    // attempt, resends included. For a 100-byte file the last frame gives 96
                    // percent. The bar only moves forward, and its default maximum of 100 matches
                    // the percent range.
                    int percent = Convert.ToInt32((((double)j / (double)firmwareStore.Length) * 100));
                    lblRestarted.Text = "Transfered: " + Convert.ToString(j + 16) + " / " + Convert.ToString(firmwareStore.Length); 
                    if (progressBar.Value < percent) progressBar.Value = percent;
                } 
            }

            // Reboot command, sent once with no retry. A reply other than ACK is reported as an
            // error, yet the port is still closed afterwards.
            byteArray[0] = USB_TRANSFER_REBOOT;
            byteArray[1] = (byte)(byteArray[0] ^ 0xff);
            serialPort1.Write(byteArray, 0, 2);
             
            bufferClear();
            waitForReply();
            readSerialString(); 
            if (VerifyCrc())
            {
                switch (byteArray[0])
                {
                        
                    case USB_TRANSFER_ACK:
                        SerialOutBox.Text += "\nSuccessfull update\n";
                        SerialOutBox.Text += "Receiver restarted\n\n";
                        break;

                    default:
                        SerialOutBox.Text += "Communication error in last step\n";
                        break;
                }
            }
            else
            {
                SerialOutBox.Text += "An error in CRC was detected, please restart the update\n";
                MessageBox.Show("An error in CRC was detected,\nplease restart the update");
            }
            // Close errors are ignored, so reconnect is still cleared. A timeout earlier skips
            // this block, which leaves the port open and reconnect unchanged.
            try {
                serialPort1.Close();
            }
            catch { }
            // From here on, the closed port does not trigger a new search in timer1_Tick.
            reconnect = 0; 
        }

        /// <summary>
        /// Starts an upload only with an open port and a loaded file. IsOpen is also true while the
        /// search is still waiting on a port, so this check alone does not show that a device
        /// answered the handshake.
        /// </summary>
        private void uploadFirmwareBtn_Click(object sender, EventArgs e)
        {
            if (serialPort1.IsOpen == true && firmwareFileLoaded == 1)
            {
                {
                    try
                    {
                        // Runs on the UI thread, so the form stays blocked until the update
                        // finishes or times out.
                        uploadFirmware();
                    }
                    catch (TimeoutException)
                    {
                        // Only the reply timeout from waitForReply is caught here; other
                        // exceptions from the port leave this handler.
                        SerialOutBox.Text += "No answer from the hardware, please restart the update\n";
                        MessageBox.Show("No answer from the hardware,\nplease restart the update");
                    }
                    // Set whether the upload finished or timed out; backgroundWorker1_DoWork reads
                    // it.
                    uploadNewFirmwareFlag = 1; 
                }
            }
            else MessageBox.Show("Please make sure hardware is connected\nand firmware file selected");
        }

        /// <summary>
        /// Lets the user pick a file, labels it by extension, then loads all its bytes into
        /// firmwareStore and marks a file as loaded.
        /// </summary>
        private void btnFindFirmware_Click(object sender, EventArgs e)
        {
            openFileDialog1.FileName = "MicroRx firmware";
            openFileDialog1.DefaultExt = ".MicroRx";
            openFileDialog1.Filter = "Firmware file (*.MicroRx, *.V3Rx, *.V3Tx, *.OSD)|*.MicroRx; *.V3Rx; *.V3Tx; *.OSD";
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string FilePath = openFileDialog1.FileName;
                // The extension is taken from the last dot of the full path, and the comparison is
                // case-sensitive. "C:\fw\rx.V3Tx" gives ".V3Tx", a path with no dot gives an empty
                // string, and ".v3tx" matches neither branch.
                int i1 = FilePath.LastIndexOf(".");  
                string fileExtension = i1 < 0 ? "" : FilePath.Remove(0, i1);
                infoLbl.Text = "File selected: " + FilePath;
                if (fileExtension == ".MicroRx")
                {
                    lblFirmwareVersion.Text = "MicroRx firmware selected";
                    firmwareSelected = 1;
                }
                else if (fileExtension == ".V3Tx")
                {
                    lblFirmwareVersion.Text = "V3Tx firmware selected";
                    firmwareSelected = 2;
                }
                else firmwareSelected = 0;                
                // Any chosen file is loaded, whatever its extension; for other extensions
                // lblFirmwareVersion keeps its previous text. The new array replaces the initial
                // 256000-byte buffer, so its Length is the file size that uploadFirmware sends.
                firmwareStore = File.ReadAllBytes(FilePath);
                SerialOutBox.Text += "Firmware file loaded\n";
                SerialOutBox.Text += "Size: " + Convert.ToString(firmwareStore.Length) + " bytes\n\n";
                firmwareFileLoaded = 1;

            }
        }

        /// <summary>
        /// When the flag set by uploadFirmwareBtn_Click is 1, runs uploadFirmware once more and
        /// clears the flag afterwards. A timeout thrown by it is not caught here and leaves the
        /// flag set.
        /// </summary>
        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            if (uploadNewFirmwareFlag == 1)
            {
                uploadFirmware();
                uploadNewFirmwareFlag = 0;
            }
        }
    }
}
