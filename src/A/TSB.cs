/*
 * Delegate type behind DeviceConnectionManager's ConnectionAdded and ConnectionRemoved events.
 */
namespace A
{
    public delegate void ConnectionEventHandler(YMP connection);
}
