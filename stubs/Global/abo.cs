// Stand-in for the CAD host's native struct abo (the Laplacian mesh processor of the jaw chains, made by Module1.kjn); not the host's code.
public struct abo
{
}
