// Replacement for ACadSharp: an ATTDEF inside a block; Value is its default text.
namespace ACadSharp.Entities;

public class AttributeDefinition : TextEntity
{
}
