/*
 * Exception subclass that only passes its message to the base Exception.
 */
namespace SyreLia.Exceptions;

public class AuthException(string message) : Exception(message);
