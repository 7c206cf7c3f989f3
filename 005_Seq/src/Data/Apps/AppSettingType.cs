/*
 * App setting input kinds; Number is fixed at 1000, outside the 0–6 run.
 */
namespace Seq.Data.Apps;

public enum AppSettingType
{
    Text,
    LongText,
    Checkbox,
    Integer,
    Decimal,
    Password,
    Select,
    Number = 1000
}
