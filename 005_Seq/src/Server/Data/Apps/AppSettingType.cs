/*
 * Kinds of app setting values with fixed numbers; Number stands apart at 1000.
 */
namespace Seq.Server.Data.Apps
{
    public enum AppSettingType
    {
        Text = 0,
        LongText = 1,
        Checkbox = 2,
        Integer = 3,
        Decimal = 4,
        Password = 5,
        Select = 6,
        Number = 1000,
    }
}
