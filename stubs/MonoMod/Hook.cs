// Stand-in for MonoMod.RuntimeDetour's Hook: detours a method to a delegate that gets an `orig` delegate
// for the original, done for real through Lib.Harmony (a prefix that runs the hook chain instead of the
// method). Several hooks on one method chain: the one applied last runs outermost. Undo/Dispose remove it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        private static readonly Harmony Patcher = new Harmony("MonoMod.RuntimeDetour.Hook");
        private static readonly Dictionary<MethodBase, List<Hook>> Chains = new Dictionary<MethodBase, List<Hook>>();
        private static readonly MethodInfo ValuePrefix = typeof(Hook).GetMethod(nameof(PrefixWithResult), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo VoidPrefix = typeof(Hook).GetMethod(nameof(PrefixVoid), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo RunInnerMethod = typeof(Hook).GetMethod(nameof(RunInner), BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>Set just before the original is called through reflection, so its prefix lets it run once.</summary>
        [ThreadStatic]
        private static MethodBase _passThrough;

        private readonly Delegate _target;
        private readonly Delegate _orig;

        public Hook(MethodBase from, Delegate to) : this(from, to, true)
        {
        }

        public Hook(MethodBase from, Delegate to, bool applyByDefault)
        {
            Method = from ?? throw new ArgumentNullException(nameof(from));
            _target = to ?? throw new ArgumentNullException(nameof(to));

            ParameterInfo[] targetParams = to.Method.GetParameters();
            int expected = from.GetParameters().Length + (from.IsStatic ? 0 : 1) + 1;
            if (targetParams.Length != expected || !typeof(Delegate).IsAssignableFrom(targetParams[0].ParameterType))
            {
                throw new ArgumentException("The hook's target must take an orig delegate followed by the parameters of " + from.Name + ".");
            }

            _orig = BuildOrig(targetParams[0].ParameterType);
            if (applyByDefault)
            {
                Apply();
            }
        }

        public MethodBase Method { get; }

        public bool IsApplied { get; private set; }

        public void Apply()
        {
            lock (Chains)
            {
                if (IsApplied)
                {
                    return;
                }

                if (!Chains.TryGetValue(Method, out List<Hook> chain))
                {
                    chain = new List<Hook>();
                    Chains.Add(Method, chain);
                    bool returnsValue = Method is MethodInfo info && info.ReturnType != typeof(void);
                    // Unlike MonoMod, which redirects the method's native code, this stub adds one
                    // Harmony prefix per hooked method. The prefix runs the hook chain and returns
                    // false, so the method body is skipped. The body is reached only by invoking
                    // the method through reflection while _passThrough is set.
                    Patcher.Patch(Method, prefix: new HarmonyMethod(returnsValue ? ValuePrefix : VoidPrefix));
                }

                chain.Add(this);
                IsApplied = true;
            }
        }

        public void Undo()
        {
            lock (Chains)
            {
                if (!IsApplied)
                {
                    return;
                }

                List<Hook> chain = Chains[Method];
                chain.Remove(this);
                IsApplied = false;
                if (chain.Count == 0)
                {
                    Chains.Remove(Method);
                    Patcher.Unpatch(Method, HarmonyPatchType.Prefix, Patcher.Id);
                }
            }
        }

        public void Dispose() => Undo();

        private static bool PrefixWithResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (TakePassThrough(__originalMethod))
            {
                return true;
            }

            __result = RunChain(__originalMethod, null, __instance, __args);
            return false;
        }

        private static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (TakePassThrough(__originalMethod))
            {
                return true;
            }

            RunChain(__originalMethod, null, __instance, __args);
            return false;
        }

        private static bool TakePassThrough(MethodBase method)
        {
            if (_passThrough != null && (_passThrough == method || SameMethod(_passThrough, method)))
            {
                _passThrough = null;
                return true;
            }

            return false;
        }

        private static bool SameMethod(MethodBase a, MethodBase b) => a.MethodHandle == b.MethodHandle;

        /// <summary>Runs the hook just inside `outer` (the outermost when outer is null), or the original when none is left.</summary>
        private static object RunChain(MethodBase method, Hook outer, object instance, object[] args)
        {
            Hook next;
            lock (Chains)
            {
                Chains.TryGetValue(method, out List<Hook> chain);
                int index = chain == null ? -1 : outer == null ? chain.Count - 1 : chain.IndexOf(outer) - 1;
                next = index >= 0 ? chain[index] : null;
            }

            try
            {
                if (next == null)
                {
                    _passThrough = method;
                    try
                    {
                        return method.Invoke(instance, args);
                    }
                    finally
                    {
                        _passThrough = null;
                    }
                }

                object[] targetArgs = new object[args.Length + (method.IsStatic ? 1 : 2)];
                targetArgs[0] = next._orig;
                int offset = 1;
                if (!method.IsStatic)
                {
                    targetArgs[1] = instance;
                    offset = 2;
                }

                Array.Copy(args, 0, targetArgs, offset, args.Length);
                return next._target.DynamicInvoke(targetArgs);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Called by this hook's orig delegate: runs the rest of the chain inside this hook.</summary>
        private object RunInner(object[] allArgs)
        {
            object instance = null;
            object[] args = allArgs;
            if (!Method.IsStatic)
            {
                instance = allArgs[0];
                args = allArgs.Skip(1).ToArray();
            }

            return RunChain(Method, this, instance, args);
        }

        /// <summary>Makes a delegate of the orig type whose call boxes its arguments and goes to RunInner.</summary>
        private Delegate BuildOrig(Type origType)
        {
            MethodInfo invoke = origType.GetMethod("Invoke");
            ParameterExpression[] parameters = invoke.GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name))
                .ToArray();
            Expression call = Expression.Call(
                Expression.Constant(this),
                RunInnerMethod,
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            Expression body = invoke.ReturnType == typeof(void)
                ? (Expression)Expression.Block(typeof(void), call)
                : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(origType, body, parameters).Compile();
        }
    }
}
