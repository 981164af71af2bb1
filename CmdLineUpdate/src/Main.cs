using System;
using System.Threading;
using PelteZo;
using System.IO;

namespace CmdLineUpdate
{
    class MainApp
    {
        /*
         * Returns 0 - success, 1 - error.
         */
        static int Main(string[] args)
        {
            try
            {
                if (args.Length != 3)//Length of arguments isn't 3 so return an error
                    return 1;

                Updater u = new Updater();
                // Argument order is file, port, address; a bad address makes byte.Parse throw,
                // which the catch turns into exit code 1.
                u.Setup(args[1], byte.Parse(args[2]));
                if (u.TestDevicePresent())//Check that the device exists, if not error
                {
                    if (u.DoDownload(args[0]))//File downloaded otherwise error
                        return 0;
                    else
                        return 1;   
                }
                else
                    return 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }
    }

    public class Updater
    {
        private SSPComms sspLib = new SSPComms();
        private SSP_COMMAND cmd = new SSP_COMMAND();
        private SSP_COMMAND_INFO inf = new SSP_COMMAND_INFO();
        private DOWNLOAD_STATUS error;
        /*
         * Setup the PelteZo with the arguments given.
         */
        public void Setup(String comPort, Byte sspAddress)
        {
            cmd.BaudRate = 9600;
            cmd.ComPort = comPort;
            cmd.SSPAddress = sspAddress;
            cmd.RetryLevel = 3;
            cmd.Timeout = 1000;
        }

        /*
         * Test if the SSP device is connected.
         */
        public bool TestDevicePresent()
        {
            if (sspLib.OpenSSPComPort(cmd))
            {
                cmd.CommandData[0] = (byte)SSP_COMMAND_SET.SSP_CMD_SYNC;
                cmd.CommandDataLength = 1;

                if (sspLib.SSPSendCommand(cmd, inf))
                {
                    if (cmd.ResponseData[0] == (byte)RESPONSE_STATUS.SSP_RESPONSE_OK)
                    {
                        // The port is closed after the sync so DoDownload can start from a closed
                        // port, using the same settings held in cmd.
                        sspLib.CloseComPort();
                        return true;
                    }
                    else
                        sspLib.CloseComPort();
                    return false;
                }

                sspLib.CloseComPort();
                return false;
            }

            return false;
        }

        /*
         * Do the downloading of the file.
         */
        public bool DoDownload(String fileLoc)
        {
            sspLib.DownloadFile(fileLoc, cmd, inf);
            float Progress = 0;

            // The loop ends only when reported progress reaches 100 or a status other than
            // IN_PROGRESS appears; a silent device ends the download through the library's timeout.
            while(Progress < 100)
            {
                DOWNLOAD_STATUS myStatus = sspLib.GetDownloadStatus();
                if (myStatus != DOWNLOAD_STATUS.TRANSFER_SUCCESS)
                {
                    switch (myStatus)
                    {
                        case DOWNLOAD_STATUS.IN_PROGRESS:
                            Progress = sspLib.GetDownloadProgress();
                            break;

                        default:
                            // The failing status is stored before returning false.
                            error = myStatus;
                            return false;
                    }
                }
                else
                    return true;

                // Polls roughly five times a second.
                Thread.Sleep(200);
            }
            return true; //Success
        }
    }
}
