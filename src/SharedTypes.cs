namespace SWModules
{
    /// <summary>
    /// The controller's states; the modules only store and copy them, so no state is named here.
    /// </summary>
    public enum CPFStates { }

    /// <summary>
    /// The instrument or source that a QRecord's bytes came from.
    /// </summary>
    public enum QRecordType { Unknown, SBE41, FLBB, Optode }

    /// <summary>
    /// Handler stored with a QRecord and called by processQ when the record is dequeued.
    /// </summary>
    public delegate void ProcessMessage(QRecord qRecord);
}
