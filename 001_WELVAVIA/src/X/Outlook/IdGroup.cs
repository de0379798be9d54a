/*
 * Identifier constants: pattern ids 0x200A to 0x200D for daily, weekly, monthly and yearly, and
 * end ids 0x2021 to 0x2023.
 */
namespace WELVAVIA.X.Outlook
{
    public enum IdGroup
    {
        IDC_RCEV_PAT_ORB_DAILY = 0x0000200A,
        IDC_RCEV_PAT_ORB_WEEKLY = 0x0000200B,
        IDC_RCEV_PAT_ORB_MONTHLY = 0x0000200C,
        IDC_RCEV_PAT_ORB_YEARLY = 0x0000200D,
        IDC_RCEV_PAT_ERB_END = 0x00002021,
        IDC_RCEV_PAT_ERB_AFTERNOCCUR = 0x00002022,
        IDC_RCEV_PAT_ERB_NOEND = 0x00002023
    }
}
