/*
 * Serializes objects of type T member by member. The constructor collects public fields and
 * properties marked with Serialize, sorts them by the attribute's Index, and gives each one an
 * IValueSerializerWrapper, either automatically by reflection or through explicit AddWrapper<V>
 * calls made in that same sorted order. The plain format concatenates each member's bytes in index
 * order, so reader and writer must share the same member list. The named format starts with a
 * version and a member count, then puts each member in a length-prefixed block tagged with its
 * name, so a reader can skip names it doesn't know and leave missing members at their defaults.
 * The wrapper list, the name list and the name dictionary are filled together and must stay in
 * step.
 */
using ZalvaNor.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZalvaNor.Serialization
{
    public class GenericSerializer<T> : Serializer<T>
    {
        /// <summary>
        /// Created once with the parameterless constructor and serialized in place of null, so a
        /// null value writes the same bytes as a new T.
        /// </summary>
        private readonly T _defaultValue;
        private readonly SerializedType _serializedType;
        private readonly SerializerManager _serializerManager;
        /// <summary>
        /// Position in _wrapperList of the member the next AddWrapper call binds; SetUpWrappers
        /// also advances it, up to the member count.
        /// </summary>
        private int _wrapperIndex;
        private readonly bool _autoWrap;
        /// <summary>
        /// Wrappers in sorted order; the plain format walks this list. _variableNames keeps the
        /// same order for the named format, and the dictionary maps a name read from data back to
        /// its wrapper.
        /// </summary>
        private readonly List<IValueSerializerWrapper<T>> _propertyWrappers = new List<IValueSerializerWrapper<T>> { };
        private readonly List<InfoWrapper> _wrapperList = new List<InfoWrapper> { };
        private Serializer<string> _stringSerializer;
        private Serializer<uint> _uintSerializer;
        private Dictionary<string, IValueSerializerWrapper<T>> _propertyWrapperByVariableName = new Dictionary<string, IValueSerializerWrapper<T>>() { };
        private List<string> _variableNames = new List<string>() { };
        /// <summary>
        /// Written at the head of the named format; it stays 0 when T has no SerializeClass
        /// attribute.
        /// </summary>
        private int _version;

        public GenericSerializer(SerializerManager serializerManager, SerializedType serializedType, bool autoWrap = true)
        {
            // Activator.CreateInstance<T> needs a public parameterless constructor or a value
            // type; without one, construction fails here.
            _defaultValue = Activator.CreateInstance<T>();
            _serializedType = serializedType;
            _serializerManager = serializerManager ?? throw new ArgumentNullException();
            _autoWrap = autoWrap;
            _stringSerializer = _serializerManager.GetSerializer<string>();
            _uintSerializer = _serializerManager.GetSerializer<uint>();


            // collect all fields and all properties which have the attribute Serialize
            // create a wrapper for all of them
            var type = typeof(T);

            // see which fields are decorated with the Serialize attribute
            foreach (var fieldInfo in type
                .GetFields()
                .Where(f => f.GetCustomAttributes(typeof(Serialize), true).Length > 0))
            {
                // GetFields and GetProperties without binding flags return only public members, so
                // non-public members carrying Serialize are never collected.
                var attr = fieldInfo.GetCustomAttribute<Serialize>();
                var wrapper = new InfoWrapper
                {
                    Index = attr.Index,
                    FieldInfo = fieldInfo
                };
                _wrapperList.Add(wrapper);
            }
            foreach (var propertyInfo in type
                .GetProperties()
                .Where(p => p.GetCustomAttributes(typeof(Serialize), true).Length > 0))
            {
                var attr = propertyInfo.GetCustomAttribute<Serialize>();
                var wrapper = new InfoWrapper
                {
                    Index = attr.Index,
                    PropertyInfo = propertyInfo
                };
                _wrapperList.Add(wrapper);
            }


            // get the version
            if (typeof(T).GetCustomAttributes(typeof(SerializeClass), false).Length > 0)
            {
                _version = typeof(T).GetCustomAttribute<SerializeClass>().Version;
            }




            // sort them by index
            _wrapperList.Sort((wrapper1, wrapper2) =>
            {
                // Ascending by Index. List.Sort is not stable, so two members with the same Index
                // may come out in either order, and that order decides the byte layout.
                return wrapper1.Index - wrapper2.Index;
            });

            // With autoWrap false, the wrapper lists stay empty until AddWrapper<V> has been
            // called once per member; until then every serialize or deserialize call handles no
            // members and returns 0.
            if (autoWrap)
                SetUpWrappers();
        }


        /// <summary>
        /// Binds the member at _wrapperIndex to a wrapper for value type V, so calls must follow
        /// the sorted Index order and V must be that member's type. With auto wrapping on, it only
        /// logs the error and still goes on.
        /// </summary>
        public virtual void AddWrapper<V>()
        {
            if (_autoWrap)
            {
                Log.LogError($"[GenericSerializer] AddWrapper you are trying " +
                    $"to add a wrapper of type {typeof(V)} to a generic serializer with auto wrapping!");
            }
            var wrapper = _wrapperList[_wrapperIndex];
            IValueSerializerWrapper<T> wrapperConverter =
                wrapper.PropertyInfo != null ?
                new ValueSerializerWrapper<T, V>(_serializerManager, wrapper.PropertyInfo) :
                new ValueSerializerWrapper<T, V>(_serializerManager, wrapper.FieldInfo);

            _propertyWrappers.Add(wrapperConverter);



            var name = "";
            if (wrapper.FieldInfo != null)
                name = wrapper.FieldInfo.Name;
            else
                name = wrapper.PropertyInfo.Name;
            _variableNames.Add(name);
            // Dictionary.Add throws on a repeated name, so two members with the same name can't
            // both be registered.
            _propertyWrapperByVariableName.Add(name, wrapperConverter);

            _wrapperIndex++;
        }

        /// <summary>
        /// Closes ValueSerializerWrapper&lt;T, V&gt; over each member's declared type at runtime,
        /// which amounts to calling AddWrapper&lt;V&gt; for every member in sorted order. For
        /// example, an int property yields a ValueSerializerWrapper&lt;T, int&gt; built with the
        /// (SerializerManager, PropertyInfo) constructor.
        /// </summary>
        protected virtual void SetUpWrappers()
        {
            foreach (var wrapper in _wrapperList)
            {
                IValueSerializerWrapper<T> wrapperConverter;
                string name;
                if (wrapper.PropertyInfo != null)
                {
                    name = wrapper.PropertyInfo.Name;

                    var vType = wrapper.PropertyInfo.PropertyType;
                    var genericArg = typeof(ValueSerializerWrapper<,>)
                    .MakeGenericType(typeof(T), vType);
                    var genericInstance = Activator.CreateInstance(genericArg,
                        _serializerManager, wrapper.PropertyInfo);

                    wrapperConverter = (IValueSerializerWrapper<T>)genericInstance;
                }
                else
                {
                    name = wrapper.FieldInfo.Name;

                    var vType = wrapper.FieldInfo.FieldType;
                    var genericArg = typeof(ValueSerializerWrapper<,>)
                    .MakeGenericType(typeof(T), vType);
                    var genericInstance = Activator.CreateInstance(genericArg,
                        _serializerManager, wrapper.FieldInfo);

                    wrapperConverter = (IValueSerializerWrapper<T>)genericInstance;
                }
                _propertyWrappers.Add(wrapperConverter);

                _variableNames.Add(name);
                _propertyWrapperByVariableName.Add(name, wrapperConverter);
                _wrapperIndex++;
            }
        }

        public override SerializedType GetSerializedType()
        {
            return _serializedType;
        }

        /// <summary>
        /// Null is measured as _defaultValue so the result matches what SerializeValue writes for
        /// null.
        /// </summary>
        public override int GetSerializedByteLength(T value)
        {
            if (value == null)
                value = _defaultValue;

            int length = 0;

            foreach (var propertyWrapper in _propertyWrappers)
            {
                length += propertyWrapper.GetSerializedByteLength(value);
            }

            return length;
        }

        /// <summary>
        /// Each wrapper writes its member at index and returns its byte count, which moves index on
        /// for the next member; the result is the total number of bytes written.
        /// </summary>
        public override int SerializeValue(byte[] array, int index, T value)
        {
            if (value == null)
                value = _defaultValue;

            int startIndex = index;

            foreach (var propertyWrapper in _propertyWrappers)
            {
                index += propertyWrapper.SerializeValue(array, index, value);
            }

            return index - startIndex;
        }

        public override int DeserializeValue(byte[] array, int index, out T value)
        {
            // A fresh T is handed to each wrapper in the same order SerializeValue used, and any
            // member a wrapper doesn't set keeps its constructor value.
            value = Activator.CreateInstance<T>();

            int startIndex = index;

            foreach (var propertyWrapper in _propertyWrappers)
            {
                index += propertyWrapper.DeserializeValue(array, index, value);
            }

            return index - startIndex;
        }


        /// <summary>
        /// Mirrors SerializeValueWithNames: 4 bytes of version and 1 byte of member count, then for
        /// each member 4 bytes of block length plus its name and its content.
        /// </summary>
        public override int GetSerializedByteLengthWithNames(T value)
        {
            if (value == null)
                value = _defaultValue;

            int length = 0;

            // version (int)
            length += 4;

            // amount of variables added (byte)
            length++;

            foreach (var name in _variableNames)
            {
                // content length (uint)
                length += 4;
                // variable name 
                length += _stringSerializer.GetSerializedByteLength(name);
                // variable content
                var wrapper = _propertyWrapperByVariableName[name];
                length += wrapper.GetSerializedByteLengthWithNames(value);
            }

            return length;
        }

        public override int SerializeValueWithNames(byte[] array, int index, T value)
        {
            if (value == null)
                value = _defaultValue;

            int startIndex = index;

            // The version is written before the count check, so when -1 is returned those 4 bytes
            // are already in the array.
            ByteConverter.WriteBytes(array, index, _version);
            index += 4;

            // The count is stored in a single byte, which limits a type to 255 members; -1 signals
            // failure instead of a byte count.
            if (_propertyWrappers.Count > 255)
            {
                Log.LogError($"[GenericSerializer] Excessive amount of variables to serialize. Found {_propertyWrappers.Count} but expected no more than {byte.MaxValue}");
                return -1;
            }

            ByteConverter.WriteBytes(array, index, (byte)_propertyWrappers.Count);
            index++;


            foreach (var name in _variableNames)
            {
                var wrapper = _propertyWrapperByVariableName[name];
                // The block length counts the name and the content but not its own prefix; the
                // reader depends on this to jump from just after the prefix to the next block.
                // Summing as ulong lets the check below see totals above uint.MaxValue.
                ulong contentLength = (ulong)_stringSerializer.GetSerializedByteLength(name) +
                    (ulong)wrapper.GetSerializedByteLengthWithNames(value);


                if (contentLength > uint.MaxValue)
                {
                    Log.LogError($"[GenericSerializer] Excessive content length. Found {contentLength} bytes but expected no more than {uint.MaxValue} bytes.");
                    return -1;
                }


                // first write the total length of this block
                index += _uintSerializer.SerializeValue(array, index, (uint)contentLength);

                // serialize the name
                index += _stringSerializer.SerializeValue(array, index, name);

                // then serialize the content of the block
                index += wrapper.SerializeValueWithNames(array, index, value);
            }

            return index - startIndex;
        }

        public override int DeserializeValueWithNames(byte[] array, int index, out T value)
        {
            value = Activator.CreateInstance<T>();

            int startIndex = index;

            // The version is read only so it can appear in the warning below; data from another
            // version is still decoded by name.
            int version = ByteConverter.ReadInt32(array, index);
            index += 4;

            byte propertyCount = ByteConverter.ReadUInt8(array, index);
            index += 1;

            // The loop runs over the count stored in the data, not over this type's members, so
            // data with fewer or extra members still decodes; members absent from the data keep
            // the values of a new T.
            for (int i = 0; i < propertyCount; i++)
            {
                // read content length
                uint contentLength;
                index += _uintSerializer.DeserializeValue(array, index, out contentLength);


                // read name
                int nameOffset = index;
                // nameOffset marks where the name starts, which is the point contentLength is
                // measured from.
                string name;
                index += _stringSerializer.DeserializeValue(array, index, out name);

                // For an unknown name starting at offset 100 with contentLength 20, reading
                // resumes at 120, whatever format the skipped content uses.
                if (!_propertyWrapperByVariableName.ContainsKey(name))
                {
                    // Throw warning and skip
                    // it probably means the app that is currently serializing, is running a newer version which has
                    // more/other variables that the variable name cannot be mapped to.
                    Log.LogWarning($"[GenericSerializerWithName] Unable to deserialize the data for {typeof(T)} version {version} with the information of " +
                        $"{_version}: unable to map {name} to a variable of class {typeof(T)}. This variable will be skipped");

                    // skip over the total bytelength of the block
                    index = nameOffset + (int)contentLength;
                }
                else
                {
                    // For a known name, the wrapper reads the content and reports its size, and
                    // contentLength is not consulted, so that size must match what the writer
                    // recorded.
                    var wrapper = _propertyWrapperByVariableName[name];
                    index += wrapper.DeserializeValueWithNames(array, index, value);
                }
            }

            return index - startIndex;
        }

        /// <summary>
        /// Describes one serializable member: the constructor sets either FieldInfo or
        /// PropertyInfo, and Index is always replaced by the attribute's order key.
        /// </summary>
        protected class InfoWrapper
        {
            public FieldInfo FieldInfo;
            public PropertyInfo PropertyInfo;
            public int Index = -1;
        }
    }
}
