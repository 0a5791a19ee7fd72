// Stand-in for the CAD host's native module under the name NativeModule; not the host's code.
// A thin name: it hands on to Module1, the one class for the native module functions.
public static unsafe class NativeModule
{
    public static void SetNodeParent(void* node, void* parent)
    {
        Module1.SetNodeParent(node, parent);
    }
}
