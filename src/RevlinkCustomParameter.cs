namespace RevLink
{
    /// <summary>
    /// A project-wide parameter that every generated family gets as a text parameter.
    /// </summary>
    public class RevlinkCustomParameter
    {
        public RevlinkCustomParameter(CustomParameterType type, string key, string value)
        {
            Type = type;
            Key = key;
            Value = value;
        }

        public CustomParameterType Type { get; }
        public string Key { get; }
        public string Value { get; }
    }
}
