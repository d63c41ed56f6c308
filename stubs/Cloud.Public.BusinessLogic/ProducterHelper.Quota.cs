// Stand-in for the outside framework's message producer (Cloud.Public.BusinessLogic.RabbitMQ), the
// member the Quota parts call beside the others: the log of a batch bill operation, a plain
// stand-in that records nothing.
namespace Cloud.Public.BusinessLogic.RabbitMQ
{
    public static partial class ProducterHelper
    {
        public static void BatchBillOpeLogger(string typename, string bill_id, string cr_user, string msg, int states,
            string code1, string code2, string code3, object data) { }
    }
}
