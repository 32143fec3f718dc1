/*
 * Compiles one Oval program string or an array of them, and can force global allocation on the
 * next compile.
 */
namespace RennoVex.Internal.Oval
{
    internal interface IOvalCompiler
    {
        Language.CompiledOvalProgram CompileOval(string program);

        Language.CompiledOvalProgram[] CompileOval(string[] programs);

        void ForceGlobalAllocationOnNextCompile();
    }

}
