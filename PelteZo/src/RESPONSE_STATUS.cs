/*
 * Reply code marking success as the first reply data byte.
 */
namespace PelteZo
{
    public enum RESPONSE_STATUS { SSP_RESPONSE_OK = 0xF0 };
}
