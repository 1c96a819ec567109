using System.Collections.Frozen;
using System.Linq.Expressions;
using System.Reflection;
using Dalrotix.Common;

namespace Dalrotix.Analysers.StructuredData.Validation;

public static class GoogleStructuredDataFactory
{
	// We compile up single-call expressions once at startup, which eliminates subsequent per-call instantiation cost,
	// saving a couple hundred microseconds per call.
	private static readonly Dictionary<string, Func<GoogleStructuredDataValidator>> _validators = BuildEntityValidators();

	/// <summary>
	/// Builds a list of validator constructors from the classes in the object hierarchy, which will be used to resolve
	/// handling of different object types.
	/// </summary>
	private static Dictionary<string, Func<GoogleStructuredDataValidator>> BuildEntityValidators()
	{
		// Keys are the validator's own Name and are matched case-sensitively. Two validators that
		// report the same Name would make Add throw while the type is initialising.
		Dictionary<string, Func<GoogleStructuredDataValidator>> result = new(100);

		var validators = Assembly.GetAssembly(typeof(GoogleStructuredDataValidator));
		if (validators is null)
		{
			// shouldn't happen
			return result;
		}

		// Takes every concrete subclass in the validator's assembly. Each one needs a public
		// parameterless constructor, or Expression.New throws.
		foreach (var myType in validators.GetTypes()
					 .Where(myType => myType.IsClass
						&& !myType.IsAbstract
						&& myType.IsSubclassOf(typeof(GoogleStructuredDataValidator))))
		{
			
			// Microsoft suggests this approach, which is interesting, and our tests do show that it is much faster to pre-compile the
			// constructors for these classes and then call them. A 2700-site test shows that the predecessor, using ConstructorInfo.Invoke(),
			// ran at 3.5 minutes of CPU time. Compiling the expression cut that down to 10 seconds.
			Func<GoogleStructuredDataValidator> predicate =
				Expression.Lambda<Func<GoogleStructuredDataValidator>>(Expression.Convert(Expression.New(myType), typeof(GoogleStructuredDataValidator))).Compile();

			// Builds one throwaway instance just to read its Name for the key.
			result.Add(predicate.Invoke().Name, predicate);
		}

		return result;
	}

	// Tokens for validators which should claim their own ownership and shall not cede it to their supertypes listed on their type inheritances.
	private static readonly FrozenSet<string> NotTheirSupertypesFeature = FrozenSet.ToFrozenSet(["VideoGame", "ProductGroup", "Vehicle"], StringComparer.Ordinal);

	/// <summary>
	/// Walks the declared types in order and returns a new validator for the first one that has a
	/// match. If an opt-out type comes first, the later supertypes are not tried.
	/// </summary>
	public static GoogleStructuredDataValidator? GetValidator(IReadOnlyList<string>? types)
	{
		// Any exception from a validator constructor is swallowed, and the result is null.
		try
		{
			if (types is null || types.Count == 0)
				return null;

			for (var i = 0; i < types.Count; i++)
			{
				if (_validators.TryGetValue(types[i], out var predicate))
				{
					return predicate.Invoke();
				}

				if (NotTheirSupertypesFeature.Contains(types[i]))
				{
					// We don't search along the array, for this is a declared supertype but one which features its own validations; we cede to no other type.
					return null;
				}
			}
		}
		catch
		{
		}

		return null;
	}

	/// <summary>
	/// Looks up by exact, case-sensitive name. Every call builds a new instance, so callers never
	/// share state.
	/// </summary>
	public static GoogleStructuredDataValidator? GetValidator(string? name)
	{
		try
		{
			if (string.IsNullOrEmpty(name))
				return null;

			if (_validators.TryGetValue(name, out var predicate))
			{
				return predicate.Invoke();
			}
		}
		catch
		{
		}

		return null;
	}
}
