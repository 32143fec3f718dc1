// Stand-in for the native OVAL compiler library (compile, compress and packetize).
// It does not compile: the program's UTF-8 bytes are cut into packets of at most 128 bytes,
// an empty program is a compile error, and the result reaches the registered callback
// before CompileCompressAndPacketize returns, as the native library does.
using System;
using System.Collections.Generic;
using System.Text;
using RennoVex.Language;
using RennoVex.Utils;

namespace RennoVex.Platform
{
    public static class OvalCompilerBridge
    {
        private const int MaximumPacketSize = 128;

        private static readonly object _lock = new object();
        private static readonly Dictionary<IntPtr, Compiler> _compilers = new Dictionary<IntPtr, Compiler>();
        private static readonly Dictionary<int, int> _compilersMadePerModel = new Dictionary<int, int>();
        private static int _lastHandle;

        /// <summary>
        /// Number of compilers made so far for the given model number.
        /// </summary>
        public static int CompilersMade(int modelNumber)
        {
            lock (_lock)
            {
                int count;
                _compilersMadePerModel.TryGetValue(modelNumber, out count);
                return count;
            }
        }

        /// <summary>
        /// Number of compilers made and not yet destroyed.
        /// </summary>
        public static int CompilersAlive
        {
            get
            {
                lock (_lock)
                {
                    return _compilers.Count;
                }
            }
        }

        public static IntPtr CreateNewCompiler(int modelNumber)
        {
            lock (_lock)
            {
                var handle = new IntPtr(++_lastHandle);
                _compilers[handle] = new Compiler();

                int count;
                _compilersMadePerModel.TryGetValue(modelNumber, out count);
                _compilersMadePerModel[modelNumber] = count + 1;
                return handle;
            }
        }

        public static void DestroyCompiler(IntPtr compiler)
        {
            lock (_lock)
            {
                _compilers.Remove(compiler);
            }
        }

        public static void RegisterCompileResultCallback(IntPtr compiler, CompileResultCallback callback, IntPtr callbackObject)
        {
            Compiler c = GetCompiler(compiler);
            if (c == null)
            {
                return;
            }
            c.Callback = callback;
            c.CallbackObject = callbackObject;
        }

        public static void ForceGlobalAllocationOnNextCompile(IntPtr compiler)
        {
            Compiler c = GetCompiler(compiler);
            if (c == null)
            {
                return;
            }
            c.ForceGlobalAllocation = true;
        }

        public static void CompileCompressAndPacketize(IntPtr compiler, string program)
        {
            Compiler c = GetCompiler(compiler);
            if (c == null || c.Callback == null)
            {
                DLog.Error("OVAL compiler {0} has no compile result callback", compiler);
                return;
            }

            bool forceGlobalAllocation = c.ForceGlobalAllocation;
            c.ForceGlobalAllocation = false;

            if (program == null || program.Trim().Length == 0)
            {
                c.Callback(c.CallbackObject, true, new byte[0], new int[0], "Empty program");
                return;
            }

            byte[] code = Encoding.UTF8.GetBytes(program);
            var packetSizes = new int[(code.Length + MaximumPacketSize - 1) / MaximumPacketSize];
            for (int i = 0; i < packetSizes.Length; i++)
            {
                packetSizes[i] = Math.Min(MaximumPacketSize, code.Length - i * MaximumPacketSize);
            }

            string report = string.Format("{0} bytes in {1} packets{2}", code.Length, packetSizes.Length,
                forceGlobalAllocation ? ", globals allocated" : "");
            c.Callback(c.CallbackObject, false, code, packetSizes, report);
        }

        private static Compiler GetCompiler(IntPtr compiler)
        {
            lock (_lock)
            {
                Compiler c;
                if (!_compilers.TryGetValue(compiler, out c))
                {
                    DLog.Error("Unknown OVAL compiler {0}", compiler);
                    return null;
                }
                return c;
            }
        }

        private sealed class Compiler
        {
            public CompileResultCallback Callback;
            public IntPtr CallbackObject;
            public bool ForceGlobalAllocation;
        }
    }
}
