/*
 * Declares the path every field handler exposes for clash checks, and the callbacks a split
 * receives from its subscription and its child manager.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Google.Hpe.Utils;
using static Google.Hpe.Utils.Lock;

namespace Google.Play.Games.Observables.FieldSplitting
{
    internal interface IFieldHandler
    {
        IReadOnlyList<FieldPathSegment> Path { get; }
    }

    public interface IFieldSplit
    {
        internal void OnNewStateLocked(CallerInfo originalCallerInfo);
        internal void ReturnControlLocked(ReturnControlMode mode, object reason, CallerInfo originalCallerInfo);
    }
}
