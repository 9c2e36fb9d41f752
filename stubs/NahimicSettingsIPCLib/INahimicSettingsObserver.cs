// Stand-in for the settings service's interop library: what the service calls back.
namespace NahimicSettingsIPCLib
{
    public interface INahimicSettingsObserver
    {
        bool IsObserving(ENahimicSetting eSetting);
        void SettingChanged(ENahimicSetting eSetting);
        void StreamListChanged();
    }
}
