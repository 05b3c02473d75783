namespace MelriVel.Services;

/// <summary>A cloud service's client key cannot be had; CloudServiceExceptionFilter answers it with 503.</summary>
public class MelriVelClientKeyUnavailableException(string message, Exception? inner = null) : Exception(message, inner);
