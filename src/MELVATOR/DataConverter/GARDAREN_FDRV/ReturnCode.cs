/*
 * Integer result codes with explicitly fixed values; 0 means OK.
 */
namespace GARDAREN.MELVATOR.DataConverter.GARDAREN_FDRV
{
    enum ReturnCode
    {
        OK = 0,
        InputFileSyntaxError = 1,
        ErrorBeforeCmdSend = 2,
        ErrorDuringCmdsSent = 100
    }
}
