/*
 * Enumerations for upgrade outcomes, for Motorola S-record types and for the states of parsing one
 * record.
 */
namespace fwupgrade
{
    public enum S19UPGRADE_STATUS
    {
        S19UPGRADE_SUCCESS = 0, 
        S19UPGRADE_CONTINUE,
        S19UPGRADE_FAILED,
        S19UPGRADE_INFO
    };
    public enum REC_TYPE
    {
        TYPE_ERR = -1,
        /// <summary>
        /// Each value equals the digit after S in a record, so S0 is 0 and S9 is 9.
        /// </summary>
        HEADER_16 = 0,
        DATA_16,
        DATA_24,
        DATA_32,
        RESERVED,
        COUNT_16,
        COUNT_24,
        TERMINATION_32,
        TERMINATION_24,
        TERMINATION_16
    }
    public enum REC_STATUS
    {
        REC_START = 0,
        REC_CONTINUE,
        REC_ERROR,
        REC_COMPLETED
    }
}
