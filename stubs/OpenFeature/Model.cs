// Stand-in for the OpenFeature .NET SDK's model types (package OpenFeature, not served by the registry):
// only the members this product calls. Values, contexts and resolution results as providers exchange them.
using System.Collections;
using System.Collections.Immutable;
using OpenFeature.Constant;

namespace OpenFeature.Constant
{
    /// <summary>Why a resolution failed; None when it did not.</summary>
    public enum ErrorType
    {
        None,
        ProviderNotReady,
        FlagNotFound,
        General,
    }

    /// <summary>Reasons a provider gives for a resolved value.</summary>
    public static class Reason
    {
        public const string Default = "DEFAULT";
    }
}

namespace OpenFeature.Model
{
    /// <summary>Describes a provider.</summary>
    public sealed class Metadata(string? name)
    {
        public string? Name { get; } = name;
    }

    /// <summary>A provider's answer for one flag.</summary>
    public sealed class ResolutionDetails<T>(
        string flagKey,
        T value,
        ErrorType errorType = ErrorType.None,
        string? reason = null,
        string? variant = null,
        string? errorMessage = null)
    {
        public string FlagKey { get; } = flagKey;
        public T Value { get; } = value;
        public ErrorType ErrorType { get; } = errorType;
        public string? Reason { get; } = reason;
        public string? Variant { get; } = variant;
        public string? ErrorMessage { get; } = errorMessage;
    }

    /// <summary>An immutable map of names to values.</summary>
    public sealed class Structure(IDictionary<string, Value> attributes)
    {
        private readonly ImmutableDictionary<string, Value> _attributes = attributes.ToImmutableDictionary();

        public IImmutableDictionary<string, Value> AsDictionary() => _attributes;
    }

    /// <summary>A flag or context value: null, boolean, number, string, date-time, list or structure.</summary>
    public sealed class Value
    {
        private readonly object? _inner;

        public Value() { }
        public Value(bool value) => _inner = value;
        public Value(double value) => _inner = value;
        public Value(string? value) => _inner = value;
        public Value(Structure value) => _inner = value;
        public Value(IList<Value> value) => _inner = value.ToImmutableList();

        public bool IsNull => _inner is null;
        public bool IsBoolean => _inner is bool;
        public bool IsNumber => _inner is double;
        public bool IsString => _inner is string;
        public bool IsDateTime => _inner is DateTime;
        public bool IsList => _inner is IImmutableList<Value>;
        public bool IsStructure => _inner is Structure;

        public bool? AsBoolean => _inner as bool?;
        public double? AsDouble => _inner as double?;
        public string? AsString => _inner as string;
        public DateTime? AsDateTime => _inner as DateTime?;
        public IImmutableList<Value>? AsList => _inner as IImmutableList<Value>;
        public Structure? AsStructure => _inner as Structure;
        public object? AsObject => _inner;
    }

    /// <summary>What a flag is evaluated for: an optional targeting key and named values.</summary>
    public sealed class EvaluationContext : IEnumerable<KeyValuePair<string, Value>>
    {
        private readonly ImmutableDictionary<string, Value> _values;

        internal EvaluationContext(string? targetingKey, ImmutableDictionary<string, Value> values)
        {
            TargetingKey = targetingKey;
            _values = values;
        }

        public static EvaluationContext Empty { get; } = new(null, ImmutableDictionary<string, Value>.Empty);

        public string? TargetingKey { get; }

        public static EvaluationContextBuilder Builder() => new();

        public IImmutableDictionary<string, Value> AsDictionary() => _values;

        public IEnumerator<KeyValuePair<string, Value>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class EvaluationContextBuilder
    {
        private readonly ImmutableDictionary<string, Value>.Builder _values = ImmutableDictionary.CreateBuilder<string, Value>();
        private string? _targetingKey;

        public EvaluationContextBuilder SetTargetingKey(string targetingKey)
        {
            _targetingKey = targetingKey;
            return this;
        }

        public EvaluationContextBuilder Set(string key, string value)
        {
            _values[key] = new Value(value);
            return this;
        }

        public EvaluationContext Build() => new(_targetingKey, _values.ToImmutable());
    }
}
