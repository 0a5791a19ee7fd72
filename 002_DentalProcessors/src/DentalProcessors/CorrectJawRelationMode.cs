/*
 * Which parts move when the jaw relation is corrected, with designed teeth treated differently in
 * each mode.
 */
namespace DentalProcessors;

public enum CorrectJawRelationMode
{
    MoveAllPartsInSameJaw,
    MoveAllPartsInSameJawAndIncludeDesignedTeethInOppositJaw,
    MoveAllPartsInSameJawExceptFromDesignedTeeth
}
