/*
 * A document model with no fields; it has only a parameterless constructor.
 */
namespace elvezo.Models.Documents;

#nullable enable
public class DemoDocument
{
    public DemoDocument()
    {
    }
}
