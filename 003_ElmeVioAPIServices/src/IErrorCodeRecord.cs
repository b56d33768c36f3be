namespace ElmeVio.APIServices
{
    // basic view of the POST error code record to extract information from that
    // we care about.
    public interface IErrorCodeRecord
    {
        /// <summary>
        /// The major and minor pair identify one error, matching the ErrorCodeRequest arguments.
        /// </summary>
        int MajorCode { get; }
        int MinorCode { get; }

        string BriefText { get; }
        string Description { get; }
        string Solution { get; }

        bool HasCancel { get; }
        bool HasRetry { get; }
    }
}
