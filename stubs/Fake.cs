// Stand-in for the framework package Fake: the base exception that src/ throws.
namespace Fake;

/// <summary>The framework's base exception.</summary>
public class FakeException(string message) : Exception(message);
