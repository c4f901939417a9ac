// Stand-in for MonoMod's On.* hook plumbing: builds the call chain of the handlers added to a
// hook event, the one added last running outermost, each given `orig` for the next one in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace On
{
    internal static class HookChain
    {
        private static readonly Dictionary<(Delegate, Delegate), Delegate> Built = new Dictionary<(Delegate, Delegate), Delegate>();

        /// <summary>
        /// Returns the delegate to call in place of original: original itself with no handlers,
        /// else the outermost handler bound to the chain below it.
        /// </summary>
        public static TOrig Build<TOrig>(Delegate hooks, TOrig original) where TOrig : Delegate
        {
            if (hooks == null)
            {
                return original;
            }

            if (Built.TryGetValue((hooks, original), out Delegate cached))
            {
                return (TOrig)cached;
            }

            TOrig chain = original;
            foreach (Delegate hook in hooks.GetInvocationList())
            {
                chain = Wrap(hook, chain);
            }

            Built[(hooks, original)] = chain;
            return chain;
        }

        private static TOrig Wrap<TOrig>(Delegate hook, TOrig inner) where TOrig : Delegate
        {
            ParameterExpression[] args = typeof(TOrig).GetMethod("Invoke").GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name))
                .ToArray();
            Expression call = Expression.Invoke(Expression.Constant(hook), new Expression[] { Expression.Constant(inner) }.Concat(args));
            return Expression.Lambda<TOrig>(call, args).Compile();
        }
    }
}
