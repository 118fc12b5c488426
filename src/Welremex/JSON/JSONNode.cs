using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Welremex.Helpers;

namespace Welremex.JSON
{
    using Welremex.Collections;

    /// <summary>
    /// Generalizaiton over a sortedlist/array/object in a node tree.
    /// </summary>
    public class JSONNode
    {
        /// <summary>
        /// Only Object, Array and Value are used here; a collection node starts with data null and
        /// gets its list on first write, so every reader must treat null as empty.
        /// </summary>
        private NodeType type;
        /// <summary>
        /// Holds a SortedList&lt;string, JSONNode&gt; for objects, a List&lt;JSONNode&gt; for
        /// arrays, or the raw value for value nodes.
        /// </summary>
        private object data;

        public NodeType NodeType { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return type; } }
        public object BareObject { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return data; } }
        /// <summary>
        /// Throws for value nodes rather than returning zero, so callers must check NodeType first.
        /// </summary>
        public int ChildCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (type == NodeType.Array)
                {
                    List<JSONNode> l = (List<JSONNode>)data;
                    return l == null ? 0 : l.Count;
                }
                if (type == NodeType.Object)
                {
                    SortedList<string, JSONNode> l = (SortedList<string, JSONNode>)data;
                    return l == null ? 0 : l.Count;
                }
                throw new InvalidOperationException("Attempted to get childCount from non-collection node");
            }
        }
        public JSONNode this[string index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (type != NodeType.Object)
                {
                    throw new InvalidOperationException("Cannot index node of type [" + type.ToString() + "] with a string.");
                }
                // Unlike TryGetChild, this throws when the key is absent, and also throws when no
                // child was ever added because data is still null.
                return ((SortedList<string, JSONNode>)data)[index];
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (type != NodeType.Object)
                {
                    throw new InvalidOperationException("Cannot index node of type [" + type.ToString() + "] with a string.");
                }
                // Lazily creates the backing list so empty objects cost no allocation until the
                // first child is set.
                if (data == null)
                {
                    data = new SortedList<string, JSONNode>(3);
                }
                ((SortedList<string, JSONNode>)data)[index] = value;
            }
        }
        public JSONNode this[int index]
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                if (type != NodeType.Array)
                {
                    throw new InvalidOperationException("Cannot index node of type [" + type.ToString() + "] with an integer.");
                }
                // Throws when the array has never had a child added, since data is still null.
                return ((List<JSONNode>)data)[index];
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                if (type != NodeType.Array)
                {
                    throw new InvalidOperationException("Cannot index node of type [" + type.ToString() + "] with an integer.");
                }
                // The setter replaces an existing slot only; even after creating the list, index 0
                // is out of range, so use AddToArray to grow the array.
                if (data == null)
                {
                    data = new List<JSONNode>(3);
                }
                ((List<JSONNode>)data)[index] = value;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode(NodeType type = NodeType.Object)
        {
            // Value nodes must go through the object constructor; the message mentions null but a
            // null-type node cannot be made here.
            if (type != NodeType.Object && type != NodeType.Array)
            {
                throw new ArgumentException("Expected object or array or null", nameof(type));
            }
            this.type = type;
        }

        /// <summary>
        /// Any argument, including null, makes a Value node; passing a NodeType picks the other
        /// overload instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode(object obj)
        {
            this.type = NodeType.Value;
            this.data = obj;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetArrayCapacity(int capacity)
        {
            if (type != NodeType.Array)
            {
                throw new InvalidOperationException();
            }
            // Setting capacity on a null list just creates it; on an existing list, a capacity
            // below Count throws.
            if (data == null)
            {
                data = new List<JSONNode>(capacity);
            }
            else
            {
                ((List<JSONNode>)data).Capacity = capacity;
            }
        }

        /// <summary>
        /// Clears the current JSON node of all children when object or array, otherwise throws an exception.
        /// </summary>
        public void ClearChildren()
        {
            if (type == NodeType.Object)
            {
                var list = (SortedList<string, JSONNode>)data;
                if (list != null) list.Clear();
            }
            else if (type == NodeType.Array)
            {
                var list = (List<JSONNode>)data;
                if (list != null) list.Clear();
            }
            else
            {
                throw new InvalidOperationException("Cannot clear children of node type: " + type);
            }
        }

        /// <summary>
        /// Removes the child at the provided position, for objects and arrays. Otherwise throws an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveChild(int index)
        {
            // For objects the index is the position in key-sorted order, not insertion order.
            if (type == NodeType.Object)
            {
                ((SortedList<string, JSONNode>)data).RemoveAt(index, 1);
            }
            else if (type == NodeType.Array)
            {
                ((List<JSONNode>)data).RemoveAt(index);
            }
            else
            {
                throw new InvalidOperationException("Cannot index by integer, is wrong type: " + type);
            }
        }

        /// <summary>
        /// Removes the child with the provided identifier.
        /// When the current node isn't an object, throws an exception. If not found, returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool RemoveChild(string identifier)
        {
            if (type != NodeType.Object)
            {
                throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            }
            var dict = (SortedList<string, JSONNode>)data;
            // An object with no children yet has no list, so nothing can be removed.
            if (dict == null) return false;
            return dict.Remove(identifier);
        }

        /// <summary>
        /// Attempts to find the child node with the provided index.
        /// When the current node isn't an object, throws an exception. If not found, returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetChild(string identifier, out JSONNode node)
        {
            if (type != NodeType.Object)
            {
                throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            }
            var dict = (SortedList<string, JSONNode>)data;
            if (dict == null)
            {
                node = null;
                return false;
            }
            return dict.TryGetValue(identifier, out node);
        }

        /// <summary>
        /// Returns the child node with the provided string`'s part as identifier
        /// The children are sorted by identifier, and a binary search is used to find it.
        /// When the current node isn't an object, throws an exception. If not found, returns false
        /// </summary>
        public bool TryGetChild(string str, int strIndex, int strLength, out JSONNode node)
        {
            if (type != NodeType.Object)
            {
                throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            }
            var dict = (SortedList<string, JSONNode>)data;
            if (dict != null) {
                // Matches by ordinal prefix of str[strIndex..strIndex+strLength] against the
                // sorted keys, so it relies on the keys staying sorted ordinally.
                int index = StringHelper.OrdinalStartsWithBinarySearch(dict.KeysRaw, 0, dict.Count, str, strIndex, strLength);
                if (index >= 0)
                {
                    node = dict.GetValueAtIndex(index);
                    return true;
                }
            }
            node = null;
            return false;
        }

        /// <summary>
        /// Only the children of this node are searched, so no "o.o./b/c"
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetChild(int index, out JSONNode node)
        {
            if (type != NodeType.Array)
            {
                throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            }
            var list = (List<JSONNode>)data;
            // Out-of-range or negative indexes return false rather than throwing.
            if (list != null && index >= 0 && index < list.Count)
            {
                node = list[index];
                return true;
            }
            else
            {
                node = null;
                return false;
            }
        }

        /// <summary>
        /// Index counts keys in sorted order, so index 0 is the smallest key.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetChild(int index, out string key, out JSONNode value)
        {
            if (type != NodeType.Object)
            {
                throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            }
            var list = (SortedList<string, JSONNode>)data;
            if (list != null && index >= 0 && index < list.Count)
            {
                var item = list.GetAtIndex(index);
                key = item.Item1;
                value = item.Item2;
                return true;
            }
            else
            {
                key = null;
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Checks if the provided identifier is a child of this node.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool HasChild(string identifier)
        {
            if (type != NodeType.Object)
            {
                throw new InvalidOperationException("Cannot index by identifier, is wrong type: " + type);
            }
            var dict = (SortedList<string, JSONNode>)data;
            if (dict == null) return false;
            return dict.ContainsKey(identifier);
        }

        public IEnumerable<KeyValuePair<string, JSONNode>> LoopObject()
        {
            if (type != NodeType.Object)
            {
                throw new InvalidOperationException("Cannot Loop over identifiers of non-object of type: " + type);
            }
            var list = (SortedList<string, JSONNode>)data;
            if (list != null)
            {
                // Yields lazily; changing the object while enumerating may skip or repeat entries.
                for (int i = 0; i < list.Count; i++)
                {
                    yield return new KeyValuePair<string, JSONNode>(list.GetKeyAtIndex(i), list.GetValueAtIndex(i));
                }
            }
        }

        public IEnumerable<JSONNode> LoopArray()
        {
            if (type != NodeType.Array)
            {
                throw new InvalidOperationException("Cannot Loop over nodes of non-array of type: " + type);
            }
            var list = (List<JSONNode>)data;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    yield return list[i];
                }
            }
        }

        /// <summary>
        /// Adds the node to the list. Does nothing with null nodes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode AddToArray(JSONNode node)
        {
            // A null node is skipped silently, but a non-null node on a non-array still throws.
            if (node != null)
            {
                if (type != NodeType.Array)
                {
                    throw new InvalidOperationException("Cannot add node to type of [" + type + "], expected to be type array.");
                }
                if (data == null)
                {
                    data = new List<JSONNode>(3);
                }
                ((List<JSONNode>)data).Add(node);
            }
            return this;
        }

        /// <summary>
        /// Adds all nodes to the list. Does nothing with null nodes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode AddToArray(IEnumerable<JSONNode> node)
        {
            if (node != null)
            {
                if (type != NodeType.Array)
                {
                    throw new InvalidOperationException("Cannot add nodes to type of [" + type + "], expected to be type array.");
                }
                if (data == null)
                {
                    data = new List<JSONNode>(3);
                }
                ((List<JSONNode>)data).AddRange(node);
            }
            return this;
        }

        /// <summary>
        /// Serializes this JSONNode to the textwriter, with tab-indentation.
        /// </summary>
        public void Serialize(TextWriter writer, int indentation, int prettyprint = 0)
        {
            switch (type)
            {
                case NodeType.Object:
                    {
                        if (prettyprint > 0)
                        {
                            writer.WriteLine("{");
                            // Indentation is written before the first key; nested calls pass
                            // indentation + 1 so the closing bracket at indentation - 1 lines up
                            // with the parent's key.
                            WriteIndentation(writer, indentation);
                        }
                        else
                        {
                            writer.Write('{');
                        }
                        // The first entry gets no comma, every later one is preceded by one.
                        bool surpressComma = true;
                        if (data != null)
                        {
                            SortedList<string, JSONNode> list = (SortedList<string, JSONNode>)data;
                            for (int i = 0; i < list.Count; i++)
                            {
                                if (!surpressComma)
                                {
                                    if (prettyprint > 0)
                                    {
                                        writer.WriteLine(',');
                                        WriteIndentation(writer, indentation);
                                    }
                                    else
                                    {
                                        writer.Write(',');
                                    }
                                }
                                surpressComma = false;
                                writer.Write('"');
                                string item = list.GetKeyAtIndex(i);
                                // Keys are scanned first so the common case writes the string in
                                // one call.
                                if (ShouldEscapeString(item))
                                {
                                    WriteEscapedString(item, writer);
                                }
                                else
                                {
                                    writer.Write(item);
                                }
                                if (prettyprint > 0)
                                {
                                    writer.Write("\" : ");
                                }
                                else
                                {
                                    writer.Write("\":");
                                }
                                list.GetValueAtIndex(i).Serialize(writer, indentation + 1, prettyprint - 1);
                            }
                        }
                        if (prettyprint > 0)
                        {
                            writer.WriteLine();
                            WriteIndentation(writer, indentation - 1);
                        }
                        writer.Write('}');
                        break;
                    }
                case NodeType.Array:
                    {
                        if (prettyprint > 0)
                        {
                            writer.WriteLine("[");
                            WriteIndentation(writer, indentation);
                        }
                        else
                        {
                            writer.Write('[');
                        }
                        bool surpressComma = true;
                        List<JSONNode> list = ((List<JSONNode>)data);
                        if (list != null)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                if (!surpressComma)
                                {
                                    if (prettyprint > 0)
                                    {
                                        writer.WriteLine(',');
                                        WriteIndentation(writer, indentation);
                                    }
                                    else
                                    {
                                        writer.Write(',');
                                    }
                                }
                                surpressComma = false;
                                list[i].Serialize(writer, indentation + 1, prettyprint - 1);
                            }
                        }
                        if (prettyprint > 0)
                        {
                            writer.WriteLine();
                            WriteIndentation(writer, indentation - 1);
                        }
                        writer.Write(']');
                        break;
                    }
                case NodeType.Value:
                    {
                        if (data == null)
                        {
                            writer.Write("null");
                            break;
                        }
                        Type t = data.GetType();
                        if (t == typeof(string))
                        {
                            writer.Write('"');
                            string s = Extensions.ChangeType<string>(data);
                            if (ShouldEscapeString(s))
                            {
                                WriteEscapedString(s, writer);
                            }
                            else
                            {
                                writer.Write(s);
                            }
                            writer.Write('"');
                        }
                        else if (t.IsEnum || t == typeof(DateTime))
                        {
                            writer.Write('"');
                            writer.Write(Extensions.ChangeType<string>(data));
                            writer.Write('"');
                        }
                        else
                        {
                            writer.Write(Extensions.ChangeType<string>(data));
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Tries to retrieve the currenty node's child as a certain generic type.
        /// When succesful, returns true and the arguments are filled out with the data.
        /// Otherwise returns false (no exception is thrown).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetAs<T>(string identifier, out T result)
        {
            JSONNode node;
            if (TryGetChild(identifier, out node))
            {
                result = node.GetAs<T>();
                return true;
            }
            result = default(T);
            return false;
        }

        /// <summary>
        /// Tries to retrieve the currenty node's child as a certain generic type.
        /// When succesful, returns true and the result argument is filled out with the data.
        /// Otherwise assigns the defaultValue to the result argument and returns false (no exception is thrown).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetAsOrDefault<T>(string identifier, out T result, T defaultValue)
        {
            if (!TryGetAs(identifier, out result))
            {
                result = defaultValue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries to retrieve the currenty node's child as a certain generic type.
        /// When succesful, returns the child. Otherwise it returns the default value 
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetAsOrDefault<T>(string identifier, T defaultValue)
        {
            T result;
            if (TryGetAs(identifier, out result))
            {
                return result;
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Tries to retrieve the currenty node's child as a certain generic type. 
        /// Throws an exception when that is not possible.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetAs<T>(string identifier)
        {
            T result;
            if (TryGetAs(identifier, out result))
            {
                return result;
            }
            throw new KeyNotFoundException("No child named " + identifier);
        }

        /// <summary>
        /// Returns the value of this node casted to type T.
        /// A runtime error will be logged if that fails.
        /// </summary>
        public T GetAs<T>()
        {
            // Asking for JSONNode returns this node itself, on any node type.
            if (typeof(T) == typeof(JSONNode))
            {
                return (T)(object) this;
            }
            if (this.type == NodeType.Value)
            {
                return Extensions.ChangeType<T>(data);
            }
            else
            {
                // Collection nodes do not throw; an error is logged and default(T) returned, so
                // TryGetAs still returns true in this case.
                Log.WriteError("Couldn't convert JSONNode of type {0} to type {1}", this.type, typeof(T));
                return default(T);
            }
        }

        /// <summary>
        /// Assigns the item to the node and sets it as a child of the current json node.
        /// Warning: may overwrite a node if it already existed.
        /// Can be chained with itself. Ex: n.SetAs("a",134).SetAs("b", 42) is valid, and the result is an object like: {"a":134, "b":42}.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode SetAs<T>(string identifier, T item)
        {
            if (typeof(T) == typeof(JSONNode))
            {
                this[identifier] = (JSONNode)(object) item;
            }
            else
            {
                // The child is first built as an object node and then turned into a value node by
                // SetAs(item).
                this[identifier] = new JSONNode(NodeType.Object).SetAs(item);
            }
            return this;
        }

        /// <summary>
        /// Assigns the item to the node and sets it as a child of the current json node, IF neither the name nor the item is null.
        /// Warning: may overwrite a node if it already existed.
        /// Can be chained with itself. Ex: n.SetAsIfNotNull("a","x").SetAsIfNotNull("b", "y") is valid, and the result is an object like: {"a":"x", "b":"y"}.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode SetAsIfNotNull<T>(string identifier, T item) where T : class
        {
            if (identifier == null || item == null)
            {
                return this;
            }
            if (typeof(T) == typeof(JSONNode))
            {
                this[identifier] = (JSONNode)(object)item;
            }
            else
            {
                // Same as SetAs: the new child ends up as a value node holding item.
                this[identifier] = new JSONNode(NodeType.Object).SetAs(item);
            }
            return this;
        }


        /// <summary>
        /// Assigns the value to this current node. Is type value in that case.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public JSONNode SetAs<T>(T item)
        {
            if (typeof(T) == typeof(JSONNode))
            {
                // The incoming node's data is shared, not copied, so both nodes then point at the
                // same child list.
                JSONNode incoming = (JSONNode) (object)item;
                this.type = incoming.type;
                this.data = incoming.data;
            }
            else
            {
                type = NodeType.Value;
                data = item;
            }
            return this;
        }

        public JSONNode DeepClone()
        {
            // A collection with no children yet clones to an empty node of the same type, and a
            // Value node holding null to a Value node holding null.
            if (data == null)
            {
                return type == NodeType.Value ? new JSONNode((object)null) : new JSONNode(type);
            }
            switch (type)
            {
                case NodeType.Array:
                    {
                        JSONNode node = new JSONNode(NodeType.Array);
                        for (int i = 0; i < this.ChildCount; i++)
                        {
                            node.AddToArray(this[i].DeepClone());
                        }
                        return node;
                    }
                case NodeType.Object:
                    {
                        JSONNode node = new JSONNode(NodeType.Object);
                        foreach (var item in LoopObject())
                        {
                            node[item.Key] = item.Value.DeepClone();
                        }
                        return node;
                    }
                case NodeType.Value:
                    // The value itself is shared, not copied, so reference-type values stay shared
                    // between the clones.
                    return new JSONNode(data);
            }
            // Only reached for a type outside the three handled ones.
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override string ToString()
        {
            return JSON.SerializeToString(this, 0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string ToString(int prettyPrint)
        {
            return JSON.SerializeToString(this, prettyPrint);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<float> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<double> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<byte> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<sbyte> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<ushort> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<short> items)
        {
            return CreateInternal(items);
        }


        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<int> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<uint> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<ulong> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<long> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<string> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static JSONNode Create(IList<bool> items)
        {
            return CreateInternal(items);
        }

        /// <summary>
        /// A null or empty list gives an empty array node.
        /// </summary>
        private static JSONNode CreateInternal<T>(IList<T> items)
        {
            JSONNode node = new JSONNode(NodeType.Array);
            if (items != null && items.Count > 0)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    node.AddToArray(new JSONNode(items[i]));
                }
            }
            return node;
        }

        /// <summary>
        /// Creates a new JSONNode of type NodeType.Array with the provided list as childnodes. 
        /// Iterates over the list once, so it is not a constant-time operation.
        /// </summary>
        public static JSONNode Create<T>(IList<T> items, Func<T, JSONNode> nodeConverter) 
        {
            JSONNode node = new JSONNode(NodeType.Array);
            if (items != null && items.Count > 0)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // A converter result of null is skipped by AddToArray, so the array can be
                    // shorter than items.
                    node.AddToArray(nodeConverter(items[i]));
                }
            }
            return node;
        }

        /// <summary>
        /// Casting a UnityEngine.Vector3Int to a JSONNode
        /// </summary>
        public static explicit operator JSONNode(UnityEngine.Vector3Int v)
        {
            return new JSONNode(NodeType.Object).SetAs("x", v.x).SetAs("y", v.y).SetAs("z", v.z);
        }

        /// <summary>
        /// Casting a JSONNode to a UnityEngine.Vector3Int
        /// </summary>
        public static explicit operator UnityEngine.Vector3Int(JSONNode v)
        {
            // Throws if any of x, y or z is missing.
            return new UnityEngine.Vector3Int(v["x"].GetAs<int>(), v["y"].GetAs<int>(), v["z"].GetAs<int>());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void WriteIndentation(TextWriter writer, int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                writer.Write('\t');
            }
        }

        /// <summary>
        /// Must list at least every character WriteEscapedString changes, or those characters are
        /// written unescaped.
        /// </summary>
        private static bool ShouldEscapeString(string item)
        {
            for (int i = 0; i < item.Length; i++)
            {
                switch (item[i])
                {
                    case '\b':
                    case '\t':
                    case '\n':
                    case '\f':
                    case '\r':
                    case '\"':
                    // A '/' only routes the string through WriteEscapedString, which writes it
                    // unchanged.
                    case '/':
                    case '\\':
                        return true;
                }
            }
            return false;
        }

        private static void WriteEscapedString(string str, TextWriter writer)
        {
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                switch (c)
                {
                    case '\"':
                        writer.Write("\\\"");
                        break;
                    case '\n':
                        writer.Write("\\n");
                        break;
                    case '\t':
                        writer.Write("\\t");
                        break;
                    case '\r':
                        writer.Write("\\r");
                        break;
                    case '\b':
                        writer.Write("\\b");
                        break;
                    case '\f':
                        writer.Write("\\f");
                        break;
                    case '\\':
                        writer.Write("\\\\");
                        break;
                    default:
                        writer.Write(str[i]);
                        break;
                }
            }
        }
    }
}
