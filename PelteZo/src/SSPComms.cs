/*
 * Talks to a device over a serial port in framed, CRC-checked packets and downloads a file to it
 * on a background thread. Transfer frames the shared SSP_COMMAND buffers, sends them and retries
 * until a reply with a matching address byte and CRC arrives. Command fills those buffers and also
 * requires the OK code in the reply. Download runs sync, program, a length header, 128-byte blocks
 * and a final sync in that order. Meanwhile another thread polls the status and progress fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace PelteZo
{
    public class SSPComms
    {
        private SerialPort port;
        /// <summary>
        /// Sequence bit held in 0x80 and ORed into the address byte; a sync sets it and each
        /// accepted reply flips it.
        /// </summary>
        private byte seq;
        /// <summary>
        /// Volatile so a polling thread sees values the download thread writes.
        /// </summary>
        private volatile DOWNLOAD_STATUS status;
        private volatile float progress;

        public bool OpenSSPComPort(SSP_COMMAND cmd)
        {
            try
            {
                // ReadTimeout is in milliseconds and governs each single-byte read in Transfer.
                port = new SerialPort(cmd.ComPort, cmd.BaudRate) { ReadTimeout = cmd.Timeout };
                port.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void CloseComPort()
        {
            port?.Close();
        }

        public bool SSPSendCommand(SSP_COMMAND cmd, SSP_COMMAND_INFO inf)
        {
            // A sync restarts the sequence, so it goes out with the bit set.
            if (cmd.CommandData[0] == (byte)SSP_COMMAND_SET.SSP_CMD_SYNC)
                seq = 0x80;
            return Transfer(cmd);
        }

        public void DownloadFile(String fileLoc, SSP_COMMAND cmd, SSP_COMMAND_INFO inf)
        {
            // Set before the thread starts, so a poll right after this call reads in-progress.
            status = DOWNLOAD_STATUS.IN_PROGRESS;
            progress = 0;
            new Thread(() =>
            {
                try
                {
                    status = Download(fileLoc, cmd, inf);
                }
                catch (Exception)
                {
                    status = DOWNLOAD_STATUS.EXCEPTION_THROWN;
                }
                // Runs on every outcome; the null check covers a port that was never opened.
                CloseComPort();
            }).Start();
        }

        public DOWNLOAD_STATUS GetDownloadStatus()
        {
            return status;
        }

        public float GetDownloadProgress()
        {
            return progress;
        }

        private DOWNLOAD_STATUS Download(String fileLoc, SSP_COMMAND cmd, SSP_COMMAND_INFO inf)
        {
            if (!File.Exists(fileLoc))
                return DOWNLOAD_STATUS.INVALID_FILE;
            byte[] file = File.ReadAllBytes(fileLoc);
            if (!OpenSSPComPort(cmd))
                return DOWNLOAD_STATUS.PORT_CLOSED;
            if (!Command(cmd, inf, false, (byte)SSP_COMMAND_SET.SSP_CMD_SYNC))
                return DOWNLOAD_STATUS.NO_DEVICE_FOUND;
            if (!Command(cmd, inf, false, (byte)SSP_COMMAND_SET.SSP_CMD_PROGRAM))
                return DOWNLOAD_STATUS.PROG_CMD_FAIL;
            // The header is the file length as four bytes in the machine's byte order, sent raw.
            if (!Command(cmd, inf, true, BitConverter.GetBytes(file.Length)))
                return DOWNLOAD_STATUS.HEADER_FAIL;
            for (int i = 0; i < file.Length; i += 128)
            {
                // For a 300-byte file, blocks start at 0, 128 and 256, the last holding 44 bytes,
                // and progress reads 0, about 42.7 and 85.3 before 100.
                progress = 100f * i / file.Length;
                if (!Command(cmd, inf, true, file[i..Math.Min(i + 128, file.Length)]))
                    return DOWNLOAD_STATUS.READ_TIMEOUT;
            }
            if (!Command(cmd, inf, false, (byte)SSP_COMMAND_SET.SSP_CMD_SYNC))
                return DOWNLOAD_STATUS.FINAL_SYNC_FAIL;
            progress = 100;
            return DOWNLOAD_STATUS.TRANSFER_SUCCESS;
        }

        /*
         * Raw for the header and blocks, which are no command.
         */
        private bool Command(SSP_COMMAND cmd, SSP_COMMAND_INFO inf, bool raw, params byte[] data)
        {
            data.CopyTo(cmd.CommandData, 0);
            cmd.CommandDataLength = (byte)data.Length;
            // Success needs both an accepted reply and the OK code as its first data byte.
            return (raw ? Transfer(cmd) : SSPSendCommand(cmd, inf))
                && cmd.ResponseData[0] == (byte)RESPONSE_STATUS.SSP_RESPONSE_OK;
        }

        /*
         * Send until a good reply comes, cmd.RetryLevel tries in all.
         */
        private bool Transfer(SSP_COMMAND cmd)
        {
            List<byte> body = new List<byte> { (byte)(seq | cmd.SSPAddress), cmd.CommandDataLength };
            body.AddRange(cmd.CommandData[..cmd.CommandDataLength]);
            body.AddRange(Crc(body));
            // Each 0x7F in the body is doubled so only the leading one marks a frame start.
            byte[] packet = body.SelectMany(b => b == 0x7F ? new[] { b, b } : new[] { b }).Prepend((byte)0x7F).ToArray();
            // A RetryLevel of zero sends nothing and fails.
            for (int i = 0; i < cmd.RetryLevel; i++)
            {
                // Stale bytes are dropped so an old reply is not read as this one.
                port.DiscardInBuffer();
                port.Write(packet, 0, packet.Length);
                try
                {
                    while (port.ReadByte() != 0x7F)
                    {
                    }
                    List<byte> reply = new List<byte>();
                    // Reads address, length, data and two CRC bytes, so a declared length of 3
                    // needs 7 bytes.
                    while (reply.Count < 2 || reply.Count < reply[1] + 4)
                    {
                        int b = port.ReadByte();
                        // The second byte of a doubled 0x7F is read and dropped.
                        if (b == 0x7F)
                            port.ReadByte();
                        reply.Add((byte)b);
                    }
                    int n = reply.Count - 2;
                    // The reply must echo the sent address byte and carry a matching CRC over all
                    // but its last two bytes.
                    if (reply[0] == body[0] && Crc(reply.GetRange(0, n)).SequenceEqual(reply.Skip(n)))
                    {
                        // Only the n-2 data bytes reach ResponseData; with length 3, n is 5.
                        reply.CopyTo(2, cmd.ResponseData, 0, n - 2);
                        seq ^= 0x80;
                        return true;
                    }
                }
                catch (TimeoutException)
                {
                }
            }
            // Timeouts on every try end here; other exceptions reach the caller.
            return false;
        }

        /*
         * CRC-16, polynomial 0x8005, start 0xFFFF, low byte first.
         */
        private static byte[] Crc(IEnumerable<byte> data)
        {
            int crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b << 8;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? crc << 1 ^ 0x8005 : crc << 1;
            }
            // Bits shifted past 16 never feed back down, so only the low 16 bits matter; empty
            // input yields 0xFF, 0xFF.
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
