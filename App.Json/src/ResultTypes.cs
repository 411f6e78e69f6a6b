/*
 * Defines the immutable, generically typed reply objects that the JSON handlers build and hand to
 * the serializer. Each type fixes only the order and names of its slots. The type arguments are
 * chosen at each construction site, so a slot can hold a bool, string, list, JObject or anonymous
 * object, and nothing is validated or given a default.
 */
namespace App.Json
{
    // The reply shapes the handlers serialize: constructor in argument order, one public property
    // each. The property names are the JSON keys; they follow the callers' local names and
    // arguments. Where a caller reads a reply back by a table key (WorkspaceExporter reads the
    // success flag by GetEntry290 and the node by GetEntry98), the property carries that key.
    internal sealed class Tuple8<T1, T2, T3, T4, T5, T6, T7, T8>
    {
        /// <summary>
        /// Arguments a to h map onto the eight properties in declaration order. Every property is
        /// get-only, so a reply cannot change after it is built.
        /// </summary>
        public Tuple8(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g, T8 h)
        { success = a; name = b; fileName = c; hasUnsavedChanges = d; nodeCount = e; version = f; modelName = g; loadedModel = h; }
        public T1 success { get; } public T2 name { get; } public T3 fileName { get; } public T4 hasUnsavedChanges { get; }
        public T5 nodeCount { get; } public T6 version { get; } public T7 modelName { get; } public T8 loadedModel { get; }
    }

    /// <summary>
    /// Has the same arity as Trio, but here the first slot is keyed success rather than
    /// getentry290.
    /// </summary>
    internal sealed class Triplet<T1, T2, T3>
    {
        public Triplet(T1 a, T2 b, T3 c) { success = a; path = b; message = c; }
        public T1 success { get; } public T2 path { get; } public T3 message { get; }
    }

    internal sealed class Trio<T1, T2, T3>
    {
        /// <summary>
        /// The first property is literally named getentry290 and takes the constructor's first
        /// argument; no table lookup happens in this class.
        /// </summary>
        public Trio(T1 a, T2 b, T3 c) { getentry290 = a; name = b; message = c; }
        public T1 getentry290 { get; } public T2 name { get; } public T3 message { get; }
    }

    /// <summary>
    /// The count is its own slot, so the caller must keep it consistent with the packages
    /// collection.
    /// </summary>
    internal sealed class PackageListResult<T1, T2, T3>
    {
        public PackageListResult(T1 a, T2 b, T3 c) { success = a; packages = b; count = c; }
        public T1 success { get; } public T2 packages { get; } public T3 count { get; }
    }

    internal sealed class PackageRecord<T1, T2, T3, T4, T5>
    {
        /// <summary>
        /// Has no success slot and carries the five fields of a single package.
        /// </summary>
        public PackageRecord(T1 a, T2 b, T3 c, T4 d, T5 e) { name = a; version = b; path = c; group = d; source = e; }
        public T1 name { get; } public T2 version { get; } public T3 path { get; } public T4 group { get; } public T5 source { get; }
    }

    internal sealed class NodeSearchResult2<T1, T2, T3, T4>
    {
        /// <summary>
        /// Differs from NodeSearchAllResult only in its second key, query instead of category.
        /// </summary>
        public NodeSearchResult2(T1 a, T2 b, T3 c, T4 d) { success = a; query = b; count = c; results = d; }
        public T1 success { get; } public T2 query { get; } public T3 count { get; } public T4 results { get; }
    }

    internal sealed class NodeSearchAllResult<T1, T2, T3, T4>
    {
        public NodeSearchAllResult(T1 a, T2 b, T3 c, T4 d) { success = a; category = b; count = c; results = d; }
        public T1 success { get; } public T2 category { get; } public T3 count { get; } public T4 results { get; }
    }

    internal sealed class FailureResult<T1, T2>
    {
        /// <summary>
        /// The success value is whatever the caller passes; nothing forces it to false alongside an
        /// error.
        /// </summary>
        public FailureResult(T1 a, T2 b) { success = a; error = b; }
        public T1 success { get; } public T2 error { get; }
    }

    internal sealed class PortRecord<T1, T2>
    {
        /// <summary>
        /// Has no success slot; it pairs a port name with its index.
        /// </summary>
        public PortRecord(T1 a, T2 b) { name = a; index = b; }
        public T1 name { get; } public T2 index { get; }
    }

    internal sealed class Tuple7<T1, T2, T3, T4, T5, T6, T7>
    {
        /// <summary>
        /// Inputs and outputs are generic, so each caller decides whether they hold PortRecord
        /// instances, strings or anything else.
        /// </summary>
        public Tuple7(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g)
        { success = a; name = b; category = c; creationName = d; inputs = e; outputs = f; message = g; }
        public T1 success { get; } public T2 name { get; } public T3 category { get; } public T4 creationName { get; }
        public T5 inputs { get; } public T6 outputs { get; } public T7 message { get; }
    }

    internal sealed class NodeRecord<T1, T2, T3, T4>
    {
        /// <summary>
        /// Has no success slot; it holds the id, name, type and value of one node.
        /// </summary>
        public NodeRecord(T1 a, T2 b, T3 c, T4 d) { id = a; name = b; type = c; value = d; }
        public T1 id { get; } public T2 name { get; } public T3 type { get; } public T4 value { get; }
    }

    internal sealed class NodesResult<T1, T2, T3>
    {
        /// <summary>
        /// NodesResult and QueryResult have the same keys in the same order, so equal arguments
        /// serialize to identical JSON.
        /// </summary>
        public NodesResult(T1 a, T2 b, T3 c) { success = a; nodes = b; count = c; }
        public T1 success { get; } public T2 nodes { get; } public T3 count { get; }
    }

    internal sealed class NodeDetailsResult2<T1, T2, T3, T4, T5>
    {
        /// <summary>
        /// Adds a success slot in front of the four keys that NodeRecord uses.
        /// </summary>
        public NodeDetailsResult2(T1 a, T2 b, T3 c, T4 d, T5 e) { success = a; id = b; name = c; type = d; value = e; }
        public T1 success { get; } public T2 id { get; } public T3 name { get; } public T4 type { get; } public T5 value { get; }
    }

    internal sealed class QueryResult<T1, T2, T3>
    {
        public QueryResult(T1 a, T2 b, T3 c) { success = a; nodes = b; count = c; }
        public T1 success { get; } public T2 nodes { get; } public T3 count { get; }
    }

    internal sealed class NodeInfoPair<T1, T2>
    {
        /// <summary>
        /// Carries only a message and a state, with no success key.
        /// </summary>
        public NodeInfoPair(T1 a, T2 b) { message = a; state = b; }
        public T1 message { get; } public T2 state { get; }
    }

    internal sealed class NodeDataResult<T1, T2>
    {
        /// <summary>
        /// Wraps a single node object under the key node, next to success.
        /// </summary>
        public NodeDataResult(T1 a, T2 b) { success = a; node = b; }
        public T1 success { get; } public T2 node { get; }
    }

    internal sealed class NodeResult<T1, T2, T3, T4>
    {
        public NodeResult(T1 a, T2 b, T3 c, T4 d) { success = a; guid = b; name = c; message = d; }
        public T1 success { get; } public T2 guid { get; } public T3 name { get; } public T4 message { get; }
    }

    internal sealed class SearchResult<T1, T2, T3>
    {
        public SearchResult(T1 a, T2 b, T3 c) { success = a; message = b; suggestions = c; }
        public T1 success { get; } public T2 message { get; } public T3 suggestions { get; }
    }

    internal sealed class NodeDetailsResult<T1, T2, T3>
    {
        /// <summary>
        /// The first two keys are the literal names getentry290 and getentry98, filled from the
        /// first two constructor arguments.
        /// </summary>
        public NodeDetailsResult(T1 a, T2 b, T3 c) { getentry290 = a; getentry98 = b; message = c; }
        public T1 getentry290 { get; } public T2 getentry98 { get; } public T3 message { get; }
    }

    internal sealed class ConnectorResult<T1, T2, T3, T4, T5, T6, T7>
    {
        /// <summary>
        /// Both node guids and both port names travel together with the connector id and a message.
        /// </summary>
        public ConnectorResult(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g)
        { success = a; sourceGuid = b; targetGuid = c; startPortName = d; endPortName = e; connectorGuid = f; message = g; }
        public T1 success { get; } public T2 sourceGuid { get; } public T3 targetGuid { get; } public T4 startPortName { get; }
        public T5 endPortName { get; } public T6 connectorGuid { get; } public T7 message { get; }
    }

    internal sealed class ConnectionCheckResult<T1, T2, T3, T4>
    {
        /// <summary>
        /// Has the same leading keys as ConnectorResult, followed only by a message.
        /// </summary>
        public ConnectionCheckResult(T1 a, T2 b, T3 c, T4 d) { success = a; sourceGuid = b; targetGuid = c; message = d; }
        public T1 success { get; } public T2 sourceGuid { get; } public T3 targetGuid { get; } public T4 message { get; }
    }

    internal sealed class NodeMoveResult<T1, T2, T3, T4, T5, T6>
    {
        /// <summary>
        /// newX and newY are generic, so a caller can pass doubles or preformatted strings.
        /// </summary>
        public NodeMoveResult(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f) { success = a; guid = b; name = c; newX = d; newY = e; message = f; }
        public T1 success { get; } public T2 guid { get; } public T3 name { get; } public T4 newX { get; } public T5 newY { get; } public T6 message { get; }
    }

    internal sealed class NodeSearchResult<T1, T2, T3, T4, T5>
    {
        public NodeSearchResult(T1 a, T2 b, T3 c, T4 d, T5 e) { success = a; layoutName = b; nodes = c; count = d; message = e; }
        public T1 success { get; } public T2 layoutName { get; } public T3 nodes { get; } public T4 count { get; } public T5 message { get; }
    }

    internal sealed class LacingResult<T1, T2, T3, T4, T5>
    {
        public LacingResult(T1 a, T2 b, T3 c, T4 d, T5 e) { success = a; guid = b; name = c; lacingValue = d; message = e; }
        public T1 success { get; } public T2 guid { get; } public T3 name { get; } public T4 lacingValue { get; } public T5 message { get; }
    }

    internal sealed class SliderResult<T1, T2, T3, T4, T5, T6, T7>
    {
        /// <summary>
        /// Minimum, maximum and step are separate slots with no check between them, so min 10 and
        /// max 5 are stored as given.
        /// </summary>
        public SliderResult(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f, T7 g)
        { success = a; guid = b; name = c; minValue = d; maxValue = e; stepValue = f; message = g; }
        public T1 success { get; } public T2 guid { get; } public T3 name { get; } public T4 minValue { get; }
        public T5 maxValue { get; } public T6 stepValue { get; } public T7 message { get; }
    }

    internal sealed class RenameResult<T1, T2, T3, T4, T5>
    {
        /// <summary>
        /// Holds the new name under name and the old one under previousName.
        /// </summary>
        public RenameResult(T1 a, T2 b, T3 c, T4 d, T5 e) { success = a; guid = b; name = c; previousName = d; message = e; }
        public T1 success { get; } public T2 guid { get; } public T3 name { get; } public T4 previousName { get; } public T5 message { get; }
    }

    internal sealed class NodeDataRecord<T1, T2, T3>
    {
        /// <summary>
        /// WorkspaceExporter builds one per output node from its GUID string, its name and the
        /// value from NodeHelpers.GetCachedValue.
        /// </summary>
        public NodeDataRecord(T1 a, T2 b, T3 c) { id = a; name = b; value = c; }
        public T1 id { get; } public T2 name { get; } public T3 value { get; }
    }

    internal sealed class Tuple6<T1, T2, T3, T4, T5, T6>
    {
        /// <summary>
        /// WorkspaceExporter always fills success with true. afterResult and saveResult stay null
        /// when the run or save step was skipped.
        /// </summary>
        public Tuple6(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f)
        { success = a; importedNodes = b; afterResult = c; currentNodes = d; saveResult = e; message = f; }
        public T1 success { get; } public T2 importedNodes { get; } public T3 afterResult { get; } public T4 currentNodes { get; }
        public T5 saveResult { get; } public T6 message { get; }
    }

    internal sealed class SearchElementRecord<T1, T2, T3, T4, T5, T6>
    {
        /// <summary>
        /// Has no success key, and keywords is a slot separate from description.
        /// </summary>
        public SearchElementRecord(T1 a, T2 b, T3 c, T4 d, T5 e, T6 f)
        { name = a; category = b; description = c; creationName = d; elementType = e; keywords = f; }
        public T1 name { get; } public T2 category { get; } public T3 description { get; } public T4 creationName { get; }
        public T5 elementType { get; } public T6 keywords { get; }
    }
}
