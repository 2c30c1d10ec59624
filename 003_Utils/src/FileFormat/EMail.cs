/*
 * Constant keys, all sharing the "MSG." prefix, that name e-mail message fields: delivery time,
 * sender address and name, To, Cc and Bcc addresses, To name and subject.
 */
namespace Utils.FileFormat
{
    public static class EMail
    {
        public const string DeliveryTime = "MSG.MessageDeliveryTime";
        public const string FromAddress = "MSG.FromAddress";
        public const string FromName = "MSG.FromName";
        public const string ToAddress = "MSG.ToAddress";
        public const string CcAddress = "MSG.CcAddress";
        public const string BccAddress = "MSG.BccAddress";
        public const string ToName = "MSG.ToName";
        public const string Subject = "MSG.Subject";
    }
}
