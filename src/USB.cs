using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace Boot_Loader
{
    /// <summary>
    /// The device's USB link, which shows up on the PC as the serial port named by the PortName
    /// setting.
    /// </summary>
    class USB
    {
        SerialPort port = new SerialPort();

        public bool Open()
        {
            try
            {
                port.PortName = Boot_Loader.Properties.Settings.Default.PortName;
                port.ReadTimeout = 300;
                port.Open();
                return true;
            }
            catch (Exception err)
            {
                MessageBox.Show("Unable to open port '" + port.PortName + "'.\n" + err.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public void WriteString(string Text)
        {
            port.Write(Text);
        }

        /// <summary>
        /// Waits until at least Length characters have come, or until nothing more comes within
        /// the read timeout. Each wait takes all that has arrived by then.
        /// </summary>
        public void ReadString(ref string Text, uint Length)
        {
            byte[] Buffer = new byte[4096];

            Text = "";
            try
            {
                while (Text.Length < Length)
                {
                    Text += port.Encoding.GetString(Buffer, 0, port.Read(Buffer, 0, Buffer.Length));
                }
            }
            catch (TimeoutException)
            {
            }
        }

        public uint ReadDataAvailable()
        {
            return (uint)port.BytesToRead;
        }

        public void Close()
        {
            if (port.IsOpen)
            {
                port.Close();
            }
        }
    }
}
