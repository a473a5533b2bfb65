namespace IXVEVO.BRCU
{
    /// <summary>
    /// Recall state of one battery. The numbers are written into Battery.xml and the raw dump.
    /// </summary>
    public enum RecallStateEnum
    {
        Unknown,
        Recall,
        NoRecall,
        Recalled,
        NotAvailable
    }
}
