/*
 * Registers resolver modifiers that attach callbacks System.Text.Json runs before and after it
 * populates an object whose type is exactly T; derived types do not match. The modifiers take
 * effect when the resolver creates metadata for T. Both methods return the resolver so that
 * registrations can be chained.
 */
using System;
using System.Text.Json.Serialization.Metadata;

namespace Dalrotix.Json;

public static class JsonExtensions
{
    public static DefaultJsonTypeInfoResolver AddOnDeserializing<T>(this DefaultJsonTypeInfoResolver resolver, Action<T> onDeserializing)
    {
        resolver.Modifiers.Add(delegate(JsonTypeInfo typeInfo)
        {
            if (typeof(T) == typeInfo.Type)
            {
                if (typeInfo.OnDeserializing == null)
                {
                    // OnDeserializing runs after the instance is created and before any of its
                    // properties are set.
                    typeInfo.OnDeserializing = delegate(object o)
                    {
                        onDeserializing((T)o);
                    };
                }
                else
                {
                    // An existing callback is kept and runs first, so repeated registrations
                    // execute in the order they were added.
                    Action<object> old = typeInfo.OnDeserializing;
                    typeInfo.OnDeserializing = delegate(object o)
                    {
                        old(o);
                        onDeserializing((T)o);
                    };
                }
            }
        });
        return resolver;
    }

    public static DefaultJsonTypeInfoResolver AddOnDeserialized<T>(this DefaultJsonTypeInfoResolver resolver, Action<T> onDeserialized)
    {
        resolver.Modifiers.Add(delegate(JsonTypeInfo typeInfo)
        {
            if (typeof(T) == typeInfo.Type)
            {
                if (typeInfo.OnDeserialized == null)
                {
                    typeInfo.OnDeserialized = delegate(object o)
                    {
                        onDeserialized((T)o);
                    };
                }
                else
                {
                    // Same chaining as AddOnDeserializing: the earlier callback runs first, and
                    // both run after all properties are set.
                    Action<object> old = typeInfo.OnDeserialized;
                    typeInfo.OnDeserialized = delegate(object o)
                    {
                        old(o);
                        onDeserialized((T)o);
                    };
                }
            }
        });
        return resolver;
    }
}
