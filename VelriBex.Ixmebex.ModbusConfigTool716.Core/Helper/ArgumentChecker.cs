namespace VelriBex.Ixmebex.ModbusConfigTool716.Core.Helper;

using System;

/// <summary>Provides methods to check arguments.</summary>
public static class ArgumentChecker
{
    /// <summary>Checks the specified argument for <see langword="null" />.</summary>
    /// <param name="argumentValue">The argument value to check.</param>
    /// <param name="argumentName">The name of the argument to check.</param>
    /// <exception cref="ArgumentNullException"><paramref name="argumentValue" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</exception>
    public static void CheckNull(object argumentValue, string argumentName)
    {
        // Every public helper routes its null checks through here, so the parameter name passed in
        // is what callers see in the exception.
        if (argumentValue == null)
        {
            throw new ArgumentNullException(argumentName);
        }
    }

    /// <summary>Checks the specified argument for <see langword="null" /> or an empty string.</summary>
    /// <param name="argumentValue">The string to check.</param>
    /// <param name="argumentName">The name of the argument to check.</param>
    /// <exception cref="ArgumentException"><paramref name="argumentValue" /> is an empty string.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="argumentValue" /> is <see langword="null" /> (<b>Nothing</b> in Visual Basic).</exception>
    public static void CheckStringNullOrEmpty(string argumentValue, string argumentName)
    {
        // The null check runs first so a null value gives ArgumentNullException rather than the
        // empty-string ArgumentException.
        ArgumentChecker.CheckNull(argumentValue, argumentName);
        // Only the exact empty string is rejected; whitespace-only strings such as " " pass.
        if (argumentValue == "")
        {
            throw new ArgumentException(argumentName + " must not be empty.", argumentName);
        }
    }
}
