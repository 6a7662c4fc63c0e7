/*
 * Delegate type for handlers that receive a single MetaSetting and return nothing.
 */
namespace MetaUI
{
    public delegate void SettingChangedHandler(MetaSetting setting);
}
