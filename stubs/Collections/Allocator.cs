// Stand-in for Unity.Collections' Allocator (the buffer lifetimes the network buffers take).
namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }
}
