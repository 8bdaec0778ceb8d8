/*
 * Walks a lambda such as state => state.Foo.Map[key] once and accepts only property reads rooted
 * at the lambda parameter and map-field indexer reads, recording each step as a path segment.
 * Indexer keys are evaluated right away through reflection and folded into constants. At the
 * outermost node it builds a presence test, an assignment and a removal from the rewritten getter,
 * and Visit() compiles these along with the getter. Every node handed to Visit(Expression) stays
 * pending until a handler accepts it, and an unaccepted node raises FieldExpressionException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Google.Hpe.Utils;
using Google.Play.Games.ProtobufUtils;
using Google.Protobuf.Collections;

namespace Google.Play.Games.Observables.FieldSplitting {
  internal class FieldExpressionVisitor<TState, TField> : ExpressionVisitor {
    // NOTE: Changing these strings will require fixing up the code that uses them
    private const string MapFieldIndexerGetMethodName = "get_Item";
    /// <summary>
    /// ContainsKey, set_Item and Remove are looked up by name on the indexer's declaring type,
    /// keyed by the indexer argument type, to build the hasser, setter and remover for a map entry.
    /// </summary>
    private const string MapFieldContainsKeyMethodName = "ContainsKey";
    private const string MapFieldIndexerSetMethodName = "set_Item";
    private const string MapFieldRemoveMethodName = "Remove";

    /// <summary>
    /// Chooses the handler for each node; it moves from FieldPathRoot to FieldPath at the outermost
    /// node, to the indexer-argument states while a key is evaluated, then back to FieldPath.
    /// </summary>
    private enum Location {
      /// <summary>Root node of the full field expression: field => field.Foo.Bar</summary>
      FieldPathRoot,
      /// <summary>Nodes in field expressions visited as we build the path: Bar in field => field.Foo.Bar</summary>
      FieldPath,
      /// <summary>Root node of an indexer argument expression: 2 in field => field.IntKeyedMap[2 + N]</summary>
      IndexerArgumentRoot,
      /// <summary>Intermediate nodes in indexer argument: N in field => field.IntKeyedMap[2 + N]</summary>
      IndexerArgument
    }

    private readonly Expression<Func<TState, TField>> _fullFieldExpression;
    /// <summary>
    /// Created once, so the setter body built from it and the lambda compiled in Visit() share the
    /// same parameter instance.
    /// </summary>
    private readonly ParameterExpression _fieldParameter;

    // Full path from one of the lambda's parameters to the field of interest and the expressions that can:
    // * Does a particular map entry (or non null field) exist
    // * Set the field
    // * Clear the field
    private List<FieldPathSegment> _path;
    private Location _location;
    /// <summary>
    /// Node passed to Visit that no handler has accepted yet; null means nothing is pending.
    /// </summary>
    private Expression _acceptingNode;
    private Expression _hasserBody;
    private Expression _setterBody;
    private Expression _removerBody;

    // Used for an intermediate value when evaluating indexer arguments
    private object _indexerArgumentIntermediate;

    /// <summary>
    /// Nothing is walked here; Visit() must be called before Path or any delegate is read.
    /// </summary>
    public FieldExpressionVisitor(Expression<Func<TState, TField>> fullFieldExpression) {
      _fullFieldExpression = Require.NotNull(fullFieldExpression);
      _fieldParameter = Expression.Parameter(typeof(TField));
    }

    // Do not copy the list so it might change
    public IReadOnlyList<FieldPathSegment> Path => _path;

    /// <summary>
    /// All four delegates stay null until Visit() has run.
    /// </summary>
    public Func<TState, TField> Getter { get; private set; }
    public Predicate<TState> Hasser { get; private set; }
    public Action<TState, TField> Setter { get; private set; }
    public Action<TState> Remover { get; private set; }

    /// <summary>
    /// After one run _location is FieldPath and _path is set, so the opening check makes a second
    /// call fail.
    /// </summary>
    public void Visit() {
      Check.True(_location == Location.FieldPathRoot && _path == null);
      Expression getter = Visit(_fullFieldExpression.Body);
      Expression hasserBody = Check.NotNull(_hasserBody);
      Expression setterBody = Check.NotNull(_setterBody);
      Expression removerBody = Check.NotNull(_removerBody);

      // Update keeps the original parameters, so the rewritten body, with indexer keys now
      // constants, compiles against the same state parameter the other three lambdas reuse.
      Getter = _fullFieldExpression.Update(
          body: getter, parameters: _fullFieldExpression.Parameters).Compile();
      ParameterExpression stateParameter = _fullFieldExpression.Parameters[0];
      Hasser = Expression.Lambda<Predicate<TState>>(
          body: hasserBody, parameters: stateParameter).Compile();
      Setter = Expression.Lambda<Action<TState, TField>>(
          body: setterBody, parameters: new[] { stateParameter, _fieldParameter }).Compile();
      Remover = Expression.Lambda<Action<TState>>(
          body: removerBody, parameters: stateParameter).Compile();
    }

    /// <summary>
    /// SetAccepting throws if an earlier node is still pending, so each handler must call AcceptIf
    /// before it visits child nodes.
    /// </summary>
    public override Expression Visit(Expression node) {
      SetAccepting(node);
      Expression ret = base.Visit(node);
      CheckAccepted();
      return ret;
    }

    private void SetAccepting(Expression node) {
      CheckAccepted();
      _acceptingNode = node;
    }

    private void CheckAccepted() {
      if (_acceptingNode == null) {
        return;
      }
      throw new FieldExpressionException(
          $"Unaccepted {_acceptingNode.NodeType} node at {_location} location: {_acceptingNode}");
    }

    /// <summary>
    /// Clears the pending node when the condition holds; otherwise CheckAccepted throws naming the
    /// node and the location.
    /// </summary>
    private void AcceptIf(bool condition) {
      if (condition) {
        _acceptingNode = null;
      }
      CheckAccepted();
    }

    /// <summary>
    /// Accepted only as the innermost node of a chain, where it starts a new path; segments are
    /// then added as the recursion unwinds, so field =&gt; field.Foo.Bar yields [Foo, Bar].
    /// </summary>
    protected override Expression VisitParameter(ParameterExpression node) {
      AcceptIf(_location == Location.FieldPath);
      // Don't really care about node.Name since we always produce a new one for the full getter expression
      _path = new List<FieldPathSegment>();
      return node;
    }

    /// <summary>
    /// Throws when a segment is added but the chain below did not end at the lambda parameter.
    /// </summary>
    private void AddToPath(FieldPathSegment segment) {
      if (_path == null) {
        throw new FieldExpressionException("Field did not start with lambda parameter");
      }
      _path.Add(segment);
    }

    /// <summary>
    /// Accepted only inside an indexer argument; the value is either the key itself or the object a
    /// captured variable is read from by the enclosing member nodes.
    /// </summary>
    protected override Expression VisitConstant(ConstantExpression node) {
      AcceptIf(_location == Location.IndexerArgumentRoot || _location == Location.IndexerArgument);

      _indexerArgumentIntermediate = node.Value;

      return node;
    }
    protected override Expression VisitMember(MemberExpression node) {
      switch (_location) {
        case Location.FieldPathRoot:
          return VisitMemberInFieldPathRoot(node);
        case Location.FieldPath:
          return VisitMemberInFieldPath(node);
        case Location.IndexerArgumentRoot:
          return VisitMemberInIndexerArgumentRoot(node);
        case Location.IndexerArgument:
          return VisitMemberInIndexerArgument(node);
      }
      return base.VisitMember(node);    // shouldn't happen
    }

    /// <summary>
    /// Bodies derive from the rewritten getter: the hasser compares it with a null constant, the
    /// setter assigns the value parameter, and the remover assigns null.
    /// </summary>
    private Expression VisitMemberInFieldPathRoot(MemberExpression node) {
      _location = Location.FieldPath;
      Expression getter = VisitMemberInFieldPath(node);
      ConstantExpression nullFieldConstant = Expression.Constant(value: null, type: typeof(TField));
      _hasserBody = Expression.ReferenceNotEqual(left: getter, right: nullFieldConstant);
      _setterBody = Expression.Assign(left: getter, right: _fieldParameter);
      _removerBody = Expression.Assign(left: getter, right: nullFieldConstant);
      return getter;
    }

    /// <summary>
    /// Only instance property reads are accepted; the instance is visited before the segment is
    /// added, so the path runs from the parameter outwards.
    /// </summary>
    private Expression VisitMemberInFieldPath(MemberExpression node) {
      AcceptIf(
          node.Member.MemberType == MemberTypes.Property &&   // lenses don't support message-type fields
          node.Expression != null);
      MemberExpression visited = node.Update(Visit(node.Expression));
      AddToPath(FieldPathSegment.Member(node.Member));
      return visited;
    }

    /// <summary>
    /// For a key like map[key] with key a captured variable, the member chain is evaluated now and
    /// replaced by a constant of the member's type, so the delegates keep the value read during
    /// Visit().
    /// </summary>
    private Expression VisitMemberInIndexerArgumentRoot(MemberExpression node) {
      _location = Location.IndexerArgument;
      VisitMemberInIndexerArgument(node);
      // Collapse argument to a constant now that we know the value
      return Expression.Constant(value: _indexerArgumentIntermediate, node.Type);
    }

    /// <summary>
    /// The inner expression is visited first and leaves its value in _indexerArgumentIntermediate;
    /// this member is then read from it, e.g. a constant holder object, then its field, gives the
    /// key.
    /// </summary>
    private Expression VisitMemberInIndexerArgument(MemberExpression node) {
      AcceptIf(node.Member.MemberType == MemberTypes.Field || node.Member.MemberType == MemberTypes.Property);

      // we can visit these nodes in order
      Visit(node.Expression);

      // Immediately evaluate the value
      try {
        if (node.Member is PropertyInfo p) {
          _indexerArgumentIntermediate = p.GetValue(_indexerArgumentIntermediate);
        } else {
          FieldInfo f = (FieldInfo)node.Member;
          _indexerArgumentIntermediate = f.GetValue(_indexerArgumentIntermediate);
        }
      } catch (Exception e) {
        // Reflection failures, such as a getter throwing, are wrapped so callers see one exception
        // type.
        throw new FieldExpressionException($"Failed to evaluate indexer argument at {node}", e);
      }
      return node;
    }

    /// <summary>
    /// Method calls are handled only on the field path; indexer arguments reach the base visitor.
    /// </summary>
    protected override Expression VisitMethodCall(MethodCallExpression node) {
      switch (_location) {
        case Location.FieldPathRoot:
          return VisitMethodCallInFieldPathRoot(node);
        case Location.FieldPath:
          return VisitMethodCallInFieldPath(node);
      }
      return base.VisitMethodCall(node);    // shouldn't happen
    }

    /// <summary>
    /// For field =&gt; field.Scores["a"] this yields Scores.ContainsKey("a"), Scores.set_Item("a",
    /// value) and Scores.Remove("a"), all on the same receiver and constant key.
    /// </summary>
    private MethodCallExpression VisitMethodCallInFieldPathRoot(MethodCallExpression node) {
      _location = Location.FieldPath;
      MethodCallExpression getter = VisitMethodCallInFieldPath(node);

      Type declaringType = getter.Method.DeclaringType;
      // The indexer takes one argument, the key, whose type selects the overloads below.
      Type indexType = getter.Arguments[0].Type;
      MethodInfo containsKey = FindMethod(declaringType, MapFieldContainsKeyMethodName, indexType);
      _hasserBody = Expression.Call(getter.Object, containsKey, getter.Arguments);

      MethodInfo indexerSet = FindMethod(declaringType, MapFieldIndexerSetMethodName, indexType, typeof(TField));
      _setterBody = Expression.Call(getter.Object, indexerSet, getter.Arguments.Append(_fieldParameter));

      MethodInfo remover = FindMethod(declaringType, MapFieldRemoveMethodName, indexType);
      _removerBody = Expression.Call(getter.Object, remover, getter.Arguments);
      return getter;
    }

    /// <summary>
    /// The key arguments are visited first under IndexerArgumentRoot, then the container under
    /// FieldPath, so the indexer segment follows all the container's segments; a null key is
    /// rejected.
    /// </summary>
    private MethodCallExpression VisitMethodCallInFieldPath(MethodCallExpression node) {
      // InterfaceMapField<K, TypedV>::Item(K key) {get;}
      // TypedMapField<MapK, MapV, K, TypedV> : InterfaceMapField<K, TypedV> : IDictionary<K, TypedV>
      // MapField<K, V> : IDictionary<K, V>
      // The indexer for both goes through a protected routine that causes auto-initialization
      AcceptIf(
        node.Method is {
          DeclaringType: { IsGenericType: true } typeOwner,
          IsSpecialName: true,
          Name: MapFieldIndexerGetMethodName,
        } && (typeOwner.GetGenericTypeDefinition() == typeof(MapField<,>) ||
              typeOwner.GetGenericTypeDefinition() == typeof(TypedMapField<,>) ||
              typeOwner.GetGenericTypeDefinition() == typeof(InterfaceMapField<,>))
      );

      // Visiting the argument collection runs each argument through Visit(Expression) under
      // IndexerArgumentRoot.
      _location = Location.IndexerArgumentRoot;
      // The containing expression will fill in _indexerArgumentIntermediate
      IReadOnlyCollection<Expression> visitedArguments = base.Visit(node.Arguments);
      object indexerArgumentValue = _indexerArgumentIntermediate;
      // Reset so the next indexer argument starts from null instead of this key.
      _indexerArgumentIntermediate = null;

      if (indexerArgumentValue == null) {
        throw new FieldExpressionException($"Unexpected null value for indexer argument at {node}");
      }

      _location = Location.FieldPath;
      Expression visitedContainer = Visit(node.Object);
      AddToPath(FieldPathSegment.Indexer(indexerArgumentValue));

      return node.Update(visitedContainer, visitedArguments);
    }

    /// <summary>
    /// Both an exception from GetMethod and a null result become FieldExpressionException, so
    /// callers only ever receive a found method.
    /// </summary>
    private static MethodInfo FindMethod(Type methodDeclaringType, string methodName, params Type[] parameterTypes) {
      MethodInfo method;
      try {
        method = methodDeclaringType.GetMethod(methodName, parameterTypes);
      } catch (Exception e) {
        throw new FieldExpressionException("Could not find " + methodName + " method in " + methodDeclaringType.Name, e);
      }
      return method ?? throw new FieldExpressionException(
        "Could not find " + methodName + " method in " + methodDeclaringType.Name
      );
    }
  }

  /// <summary>
  /// Derives from ArgumentException; raised for unsupported expression shapes, failed key
  /// evaluation and missing map methods.
  /// </summary>
  public class FieldExpressionException : ArgumentException {
    public FieldExpressionException(string message) : base(message) { }
    public FieldExpressionException(string message, Exception innerException) : base(message, innerException) { }
  }
}
