/*
 * Holds port settings, retry count and timeout, plus fixed 255-byte buffers for outgoing command
 * data and reply data.
 */
namespace PelteZo
{
    public class SSP_COMMAND
    {
        public string ComPort;
        public int BaudRate;
        public byte SSPAddress;
        public byte RetryLevel;
        public int Timeout;
        public byte[] CommandData = new byte[255];
        public byte CommandDataLength;
        public byte[] ResponseData = new byte[255];
    }
}
