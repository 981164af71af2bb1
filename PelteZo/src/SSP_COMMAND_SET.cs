/*
 * Command codes sent as the first data byte: sync and program.
 */
namespace PelteZo
{
    public enum SSP_COMMAND_SET { SSP_CMD_SYNC = 0x11, SSP_CMD_PROGRAM = 0x0B };
}
