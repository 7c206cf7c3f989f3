// Stand-in for the apps API that plug-in apps are written against (its maker's package, not used
// here): how a setting is entered. Auto lets the host choose from the property's type; the other
// names are those of the server's own setting types.
namespace Seq.Apps;

public enum SettingInputType
{
    Auto,
    Text,
    LongText,
    Checkbox,
    Integer,
    Decimal,
    Password
}
