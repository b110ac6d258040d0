/*
 * Selects one system information item: manufacturer, model, processor caption or processor.
 */
namespace Utility
{
    public enum SystemInfoElement
    {
        systemManufacturer,
        systemModel,
        processorCaption,
        processor
    }
}
