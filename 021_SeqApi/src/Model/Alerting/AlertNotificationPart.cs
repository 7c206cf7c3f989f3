/*
 * One entry in an occurrence's notification list, naming an app instance id.
 */
namespace Seq.Api.Model.Alerting {
    public class AlertNotificationPart {
        public string HistoricalAppInstanceId { get; set; }
    }
}
