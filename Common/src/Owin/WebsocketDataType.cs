/*
 * The numbers match WebSocket frame opcodes: 1 is text, 2 is binary and 8 is close.
 */
namespace Common.Owin
{
    public enum WebsocketDataType
    {
        Text = 1,
        Binary = 2,
        Close = 8
    }
}
