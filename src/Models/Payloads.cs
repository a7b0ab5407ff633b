/*
 * Generic records wrapping one value as an Args or a Products property.
 */
namespace SyreLia.Models;

public record ArgsPayload<T>(T Args);

public record RequestPayload<T>(T Products);
