/*
 * Processor contract that is also a model attachment manager and looks up an external parameter by
 * name as a nullable double.
 */
using DentalProcessors.Models.Interface;

namespace DentalProcessors;

public interface IModelAttachmentProcessor : IIProcessor, ModelAttachmentsDotNet.IModelAttachmentManager
{
    double? GetExternParameterValue(string parameter);
}
