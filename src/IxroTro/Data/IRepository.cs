/*
 * Declares storage for settings, recorded exceptions, dumped world objects and the highest stored
 * setting ID.
 */
using System;
using Decal.Adapter.Wrappers;

namespace IxroTro.Data
{
    public interface IRepository
    {
        void RecordException(Exception ex);

        Settings GetSetting();
        void SaveSetting(Settings s);

        void DumpWorldObject(WorldObject wo);

        int GetMaxSettingID();
    }
}
