/*
 * Drives a microcontroller boot loader over the USB link. StartBootLoader probes the device and
 * switches it into boot-loader mode. ReadHexFile loads an Intel hex file into a 64 KiB image.
 * ProgramAndVerify streams that image back as 16-byte records, first to program and then to
 * verify, and waits for an acknowledge after each record. The calls depend on this order:
 * ProgramAndVerify needs FLASH and MaxAddr from ReadHexFile and the connection left open by
 * StartBootLoader. On most failure paths the connection is closed and the error is shown in a
 * message box or kept in ErrorAnswer.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;

namespace Boot_Loader
{
    class AVR
    {
        USB usb = new USB();
        /// <summary>
        /// Memory image indexed by absolute address; a hex file addressing past 0xFFFF throws in
        /// ReadHexFile and ends in its catch block.
        /// </summary>
        byte[] FLASH = new byte[65536];
        private string[] HexLines;
        /// <summary>
        /// Highest absolute address written by a data record; ReadHexFile only ever raises it, so
        /// it holds the maximum over every file read by this instance.
        /// </summary>
        private int MaxAddr;
        /// <summary>
        /// Set by WaitForACK to the device's unexpected reply or to a timeout text.
        /// </summary>
        public string ErrorAnswer = "";

        /// <summary>
        /// Returns true with the connection still open; each false path after a successful Open
        /// closes it.
        /// </summary>
        public bool StartBootLoader()
        {
            string Answer="";

            if (usb.Open()) {
                //WordClock and Layer 4 communication disabled?
                usb.WriteString("\r");
                usb.ReadString(ref Answer,32768);
                // A reply of three characters or fewer is treated as no banner, and the code falls
                // through to the space probe below.
                if (Answer.Length > 3) {
                     //WordClock
                    if (Answer.IndexOf("WordClock 2 Command Interface") > -1)
                    {
                        usb.WriteString("PROG UC\r");
                        usb.ReadString(ref Answer, 100);

                        //start bootloader
                        usb.WriteString(" ");
                        usb.ReadString(ref Answer, 32768);

                        // The boot loader confirms activation with a trailing "+".
                        if (!Answer.EndsWith("+"))
                        {
                            usb.Close();
                            MessageBox.Show("Error: Unable to invoke the boot loader!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    //Layer4 (old boot loader)
                    else if (Answer.IndexOf("Send hex-file") > 1 )
                    {
                        return true;
                    }
                    //Layer4 (new boot loader ATXMEGA has different output)
                    else if (Answer.IndexOf("ATxmega boot loader") > 1)
                    {
                        //start bootloader
                        usb.WriteString(" ");
                        usb.ReadString(ref Answer, 32768);
                        
                        if (!Answer.EndsWith("+"))
                        {
                            usb.Close();
                            MessageBox.Show("Error: Unable to invoke the boot loader!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                        }
                        else
                        {
                            return true;
                        }  
                    }
                 }

                //WordClock and Layer 4?
                usb.WriteString(" ");
                usb.ReadString(ref Answer, 32768);
                
                // Reached when the carriage-return reply was short or unrecognised; only the
                // hex-file prompt is accepted.
                if (Answer.IndexOf("Send hex-file") > 1)
                {
                    return true;
                }
                
                usb.Close();
                MessageBox.Show("Error: Unable to invoke the boot loader!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return false;
        }

        /// <summary>
        /// Fills FLASH from the file named in the settings and validates every record. Malformed
        /// input such as a blank line, a short line or non-hex digits throws inside Substring or
        /// Parse and ends in the catch block.
        /// </summary>
        public bool ReadHexFile()
        {
            int NoOfBytes, RecordType, Checksum;
            int UpperAddressBits = 0; // Upper 16 address bits
            int Data;
            int i, j, k;

            try
            {
                HexLines = File.ReadAllLines(Boot_Loader.Properties.Settings.Default.LastHexFilename);

                // Addresses the file never writes stay 0xFF, so ProgramAndVerify sends 0xFF for
                // those gaps.
                for (i = 0; i <= FLASH.GetUpperBound(0); i++)
                {
                    FLASH[i] = 0xFF;
                }

                for (i = 0; i <= HexLines.GetUpperBound(0); i++)
                {
                    if (HexLines[i].Substring(0, 1).CompareTo(":") != 0)
                    {
                        usb.Close();
                        MessageBox.Show("Error: Unable to parse line " + i.ToString() + " of the Intel hex file!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    NoOfBytes = Int32.Parse(HexLines[i].Substring(1, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    Checksum = NoOfBytes;

                    Data = Int32.Parse(HexLines[i].Substring(3, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    Checksum += Data;
                    // k is the record's 16-bit load offset, formed as high byte then low byte.
                    k = (Data << 8);
                    Data = Int32.Parse(HexLines[i].Substring(5, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    Checksum += Data;
                    k += Data;  

                    RecordType = Int32.Parse(HexLines[i].Substring(7, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                    Checksum += RecordType;

                    for (j = 0; j < NoOfBytes; j++)
                    {
                        Data = Int32.Parse(HexLines[i].Substring(9 + (j << 1), 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                        Checksum += Data;
                    }
                    Data = Int32.Parse(HexLines[i].Substring(9 + (NoOfBytes << 1), 2), System.Globalization.NumberStyles.AllowHexSpecifier);

                    // The sum of all bytes plus the checksum must be 0 mod 256. For
                    // ":0300300002337A1E" the sum is 3+0x00+0x30+0x00+0x02+0x33+0x7A = 0xE2, and
                    // its negation masked to a byte is 0x1E, which matches.
                    Checksum = (0 - Checksum);
                    if ((Checksum & 0xFF) != Data)
                    {
                        usb.Close();
                        MessageBox.Show("Checksum error in line " + i.ToString() + " of the Intel hex file!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    switch (RecordType)
                    {
                        case 0x00: //Data Record

                            for (j = 0; j < NoOfBytes; j++)
                            {
                                FLASH[k + UpperAddressBits + j] = (byte)Int32.Parse(HexLines[i].Substring(9 + (j << 1), 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                            }

                            // After the loop j equals NoOfBytes, so this gives the last address
                            // written; three bytes at 0x0030 give 0x0032.
                            j = j - 1 + k + UpperAddressBits;
                            if (MaxAddr < j)
                            {
                                MaxAddr = j;
                            }
                            break;

                        // The loop does not stop here, so any lines after the end record are still
                        // parsed.
                        case 0x01: //End of File Record
                            break;

                        case 0x02: //Extended Segment Address Record
                            // The segment base is the two data bytes shifted left by 4; data
                            // "0800" gives (0x08<<12)+(0x00<<4) = 0x8000, which is added to each
                            // later k.
                            UpperAddressBits = (Int32.Parse(HexLines[i].Substring(9, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 12) + (Int32.Parse(HexLines[i].Substring(11, 2), System.Globalization.NumberStyles.AllowHexSpecifier) << 4);
                            break;

                        case 0x03: //Start Segment Address Record
                            break;
                        // Any other type, including the format's extended linear address records
                        // 04 and 05, rejects the file.
                        default:
                            usb.Close();
                            MessageBox.Show("Error: Unknown record type in line " + i.ToString() + " of the Intel hex file!", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return false;
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                MessageBox.Show("Unable to read hex file '" + Boot_Loader.Properties.Settings.Default.LastHexFilename + "'.\n" + err.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                usb.Close();
                return false;
            }
        }

        /// <summary>
        /// Builds a ":10" data record covering 16 bytes of FLASH. The start address is rounded down
        /// to a multiple of 16 and kept to 16 bits, so 0x1234 becomes 0x1230. The checksum is
        /// computed the same way ReadHexFile checks it.
        /// </summary>
        private string GetHexLine(int FirstByteAddr)
        {
            string Line = ":10";
            int i, Checksum = 0x10;

            FirstByteAddr = FirstByteAddr & 0xFFF0;

            Line = Line + FirstByteAddr.ToString("X4") + "00";
            Checksum = Checksum + (FirstByteAddr >> 8) + (FirstByteAddr & 0xFF);

            for (i = FirstByteAddr; i < FirstByteAddr + 16; i++)
            {
                Line = Line + FLASH[i].ToString("X2");
                Checksum = Checksum + FLASH[i];
            }

            Line = Line + (((0-Checksum) & 0xFF).ToString("X2"));
            // Echoes each record to the console for tracing.
            Console.WriteLine("{0:X4}-{1}", FirstByteAddr, Line);

            return Line + "\r";
        }

        /// <summary>
        /// Polls up to five reads, each asking for the bytes available or at least one. A lone "+"
        /// counts as an acknowledge, and so does a 170-character reply ending in "+". Any other
        /// reply, or silence, closes the connection and returns false.
        /// </summary>
        private bool WaitForACK()
        {
            string Answer="";
            uint  Length =0;
            int TimeOut = 5;

            do {
                Length = usb.ReadDataAvailable();
                if (Length < 1)
                {
                    Length=1;
                }
                usb.ReadString(ref Answer, Length);
                TimeOut--;
            } 
            while ((Answer.Length<1) & (TimeOut>0));
            
            if (Answer.Length > 0)
            {
                if (((Answer.Length == 1) && (Answer.Substring(0, 1).CompareTo("+") == 0)) || ((Answer.Length == 170) && (Answer.Substring(169, 1).CompareTo("+") == 0)))
                {
                    return true;
                }
                else
                {
                    ErrorAnswer = Answer;
                    usb.Close();
                    return false;
                }
            }
            ErrorAnswer = "Timeout, no answer (ACK) from µC!";
            usb.Close();
            return false;
        }

      

        /// <summary>
        /// Runs on the BackgroundWorker thread. It reports progress from 0 to 50 while programming
        /// and from 50 to 100 while verifying. e.Result is 0 on success; 1 to 4 identify the failed
        /// stage: a program record, the program end record, a verify record, or the verify end
        /// record.
        /// </summary>
        public void ProgramAndVerify(BackgroundWorker bgw, DoWorkEventArgs e)
        {
            int i;

            // Program
            string Answer = "";
            int progress = -1;

            // "P" selects program mode; its reply is read and discarded.
            usb.WriteString("P");
            usb.ReadString(ref Answer, 500);

            // Always starts at address 0, so the whole range up to MaxAddr is sent even when the
            // file begins higher.
            for (i = 0; i <= MaxAddr; i += 16)
            {
                // Send line
                usb.WriteString(GetHexLine(i));

                // Update progress
                int progNew = (i * 50) / Math.Max(MaxAddr, 1);
                // Math.Max above avoids division by zero when MaxAddr is 0. With MaxAddr 16383, i
                // = 8192 gives 409600/16383 = 25. Progress is reported only when the percentage
                // changes.
                if (progNew != progress)
                {
                    bgw.ReportProgress(progNew);
                    progress = progNew;
                    Application.DoEvents();
                }

                // Wait for acknowledge
                if (!WaitForACK())
                {
                    e.Result = 1;
                    return;
                }
            }

            // Send EOF line
            usb.WriteString(":00000001FF\r");
            // The end-of-file record must also be acknowledged before verification starts.
            if (!WaitForACK())
            {
                e.Result = 2;
                return;
            }

            // Verify
            usb.WriteString("V\r");
            usb.ReadString(ref Answer, 500);

            for (i = 0; i <= MaxAddr; i += 16)
            {
                // Send line
                usb.WriteString(GetHexLine(i));

                // Update progress
                int progNew = 50 + (i * 50) / Math.Max(MaxAddr, 1);
                if (progNew != progress)
                {
                    bgw.ReportProgress(progNew);
                    progress = progNew;
                    Application.DoEvents();
                }

                // Wait for acknowledge
                if (!WaitForACK())
                {
                    e.Result = 3;
                    return;
                }
            }

            // Send EOF line and wait for OK
            usb.WriteString(":00000001FF\r");
            if (!WaitForACK())
            {
                e.Result = 4;
                return;
            }

            // "S" starts the application without waiting for a reply, then the connection is
            // closed.
            usb.WriteString("S");//Start
            e.Result = 0;
            usb.Close();
        }
    }

}
