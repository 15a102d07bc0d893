// Stand-in for the framework package Fake.Modularity: the module base class and its context.
using Microsoft.Extensions.DependencyInjection;

namespace Fake.Modularity;

/// <summary>A module that adds its services to the container.</summary>
public abstract class FakeModule
{
    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }
}

/// <summary>Names the modules that must be configured before this one.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class DependsOnAttribute(params Type[] dependedTypes) : Attribute
{
    public Type[] DependedTypes { get; } = dependedTypes;
}

/// <summary>What a module configures: the service collection.</summary>
public class ServiceConfigurationContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}
