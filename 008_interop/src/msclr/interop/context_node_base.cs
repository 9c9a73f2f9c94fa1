namespace msclr.interop
{
    // The base of the nodes a marshal context keeps (BstrWrapper): nothing but the common type.
    internal abstract class context_node_base
    {
    }
}
