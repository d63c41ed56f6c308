// Stand-in for the outside framework's message producer (Cloud.Public.BusinessLogic.RabbitMQ),
// on the RabbitMQ broker of the start's config (RabbitMQ.Host, this machine): one durable queue
// per EnumProducterType name; the message body is the JSON of the call's parameters, with the
// key value and the rows sent.
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using RabbitMQ.Client;

namespace Cloud.Public.BusinessLogic.RabbitMQ
{
    public enum EnumProducterType
    {
        升降级事物, VipApi, quotaharvest, BS_VipRetailSingleUp, Next_bill_Ref, vip_queue, 车仓_VIP卡类型, 发送基础券信息,
        会员间发送第三方券信息已优惠, UpdateOrderState, 会员积分变更, Cloud_批发拣货超时取消, NoShareReleaseNotify,
        SalsBillForPc15OrderInsert, siStock, MQDeliveryCancel
    }

    public static partial class ProducterHelper
    {
        public static void SendRabbitMQ(CloudParamEntity p, EnumProducterType type, string value, DbArray rows = null, string key = "id")
        {
            var body = new DbObject();
            if (p != null)
                foreach (var item in p.Items) body[item.Key] = item.Value;
            body[key ?? "id"] = value;
            if (rows != null) body["data"] = rows;

            var host = ConfigHelper.GetValue("RabbitMQ.Host", "127.0.0.1");
            var factory = new ConnectionFactory { HostName = host };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                var queue = type.ToString();
                channel.QueueDeclare(queue, true, false, false, null);
                var props = channel.CreateBasicProperties();
                props.Persistent = true;
                channel.BasicPublish("", queue, props, Encoding.UTF8.GetBytes(JsonHelper.ModelToJson(body)));
            }
        }
    }
}
