// Stand-in for I2 Localization (I2.Loc): the scripts import the namespace but call none of its members.
namespace I2.Loc
{
    internal static class LocalizationNamespace { }
}
