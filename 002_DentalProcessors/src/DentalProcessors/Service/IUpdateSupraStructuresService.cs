/*
 * Service that updates the supra-structures for a list of teeth.
 */
using DentalData;
using System.Collections.Generic;

namespace DentalProcessors.Service;

public interface IUpdateSupraStructuresService
{
    void Update(List<Tooth> teeth);
}
