namespace SelraLin.DataModel.Helpers
{
    /// <summary>
    /// One tracked change: the object, the property, the value it started from and the value it
    /// has now. A creation or removal entry has no property name.
    /// </summary>
    public class PropertyChange
    {
        public object Class { get; set; }
        public object InitialValue { get; set; }
        public object NewValue { get; set; }
        public string PropertyName { get; set; }

        /// <summary>
        /// True when value equals InitialValue, so the property is back where it started.
        /// </summary>
        public bool CompareField<T>(T value)
        {
            return Equals(InitialValue, value);
        }
    }
}
