/*
 * Registration point roles after Uninitialized: two contact points and two gingiva points on each
 * of the static and moving sides.
 */
namespace DentalProcessors;

public enum RegistrationPointType
{
    Uninitialized,
    Static_Contact_Point_01,
    Static_Contact_Point_02,
    Static_Gingiva_Point_01,
    Static_Gingiva_Point_02,
    Moving_Contact_Point_01,
    Moving_Contact_Point_02,
    Moving_Gingiva_Point_01,
    Moving_Gingiva_Point_02
}
