/*
 * Opens and closes the connection of a device reached remotely.
 */
namespace Lanrilin.Magma.Playout.Devices.Interfaces
{
    public interface IRemoteDevice
    {
        void OpenConnection();
        void CloseConnection();
    }

}
