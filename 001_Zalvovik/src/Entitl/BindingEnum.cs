/*
 * Says whether a binding applies to the type or the instance.
 */
namespace Entitl;

public enum BindingEnum
{
    Type,
    Instance
}
