/*
 * Socket event kinds, each named after the Winsock call it comes from, such as socket, connect,
 * accept, send, receive and closesocket.
 */
namespace Utility
{
    public enum EventType
    {
        winsock_socket,
        winsock_bind_connect,
        winsock_ConnectEx,
        winsock_accept,
        winsock_AcceptEx1,
        winsock_AcceptEx0,
        winsock_send,
        winsock_receive0,
        winsock_receive1,
        winsock_closesocket
    }
}
