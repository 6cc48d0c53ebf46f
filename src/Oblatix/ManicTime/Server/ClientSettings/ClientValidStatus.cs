/*
 * Names the two outcomes of a client check: Invalid (0) and Verified (1).
 */
namespace Oblatix.ManicTime.Server.ClientSettings;

public enum ClientValidStatus
{
    Invalid,
    Verified
}
