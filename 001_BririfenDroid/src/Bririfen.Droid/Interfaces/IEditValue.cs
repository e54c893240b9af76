namespace Bririfen.Droid.Interfaces
{
    /// <summary>
    /// A screen whose list entries open the editing of a device value.
    /// </summary>
    public interface IEditValue
    {
        bool IsDeviceDisabled { get; }

        void EditValue(int index);
    }
}
