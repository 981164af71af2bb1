/*
 * Lists result codes for a transfer: success, several failure kinds, or still in progress.
 */
using System.IO.Ports;

namespace PelteZo
{
    public enum DOWNLOAD_STATUS { TRANSFER_SUCCESS, PORT_CLOSED, INVALID_FILE, NO_DEVICE_FOUND, PROG_CMD_FAIL, HEADER_FAIL, READ_TIMEOUT, CHECKSUM_FAIL, FINAL_SYNC_FAIL, EXCEPTION_THROWN, IN_PROGRESS };
}
