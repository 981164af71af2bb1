/*
 * Empty class passed alongside commands; it carries no fields.
 */
namespace PelteZo
{
    public class SSP_COMMAND_INFO
    {
    }
}
