using System;

namespace Dalrotix.Analysers.StructuredData
{
    public static class SchemaTypes
    {
        /// <summary>
        /// These are public static fields that are not readonly, so any code can replace the array
        /// or change an entry, and every reader sees the change.
        /// </summary>
        public static string[] BaseThings = new string[]
        {
            "/Thing",
            "/Action",
            "/CreativeWork",
            "/Event",
            "/Intangible",
            "/MedicalEntity",
            "/Organization",
            "/Person",
            "/Place",
            "/Product"
        };

        /// <summary>
        /// Listed in alphabetical order. Matching needs the leading slash, so a bare name such as
        /// 'Offer' does not equal '/Offer'.
        /// </summary>
        public static string[] BaseIntangibles = new string[]
        {
            "/ActionAccessSpecification",
            "/AlignmentObject",
            "/Audience",
            "/BedDetails",
            "/Brand",
            "/BroadcastChannel",
            "/BroadcastFrequencySpecification",
            "/Class",
            "/ComputerLanguage",
            "/DataFeedItem",
            "/DefinedTerm",
            "/Demand",
            "/DigitalDocumentPermission",
            "/EducationalOccupationalProgram",
            "/EntryPoint",
            "/Enumeration",
            "/GameServer",
            "/GeospatialGeometry",
            "/Grant",
            "/HealthInsurancePlan",
            "/HealthPlanCostSharingSpecification",
            "/HealthPlanFormulary",
            "/HealthPlanNetwork",
            "/Invoice",
            "/ItemList",
            "/JobPosting",
            "/Language",
            "/ListItem",
            "/MediaSubscription",
            "/MenuItem",
            "/Observation",
            "/Occupation",
            "/Offer",
            "/Order",
            "/OrderItem",
            "/ParcelDelivery",
            "/Permit",
            "/ProductReturnPolicy",
            "/ProgramMembership",
            "/Property",
            "/PropertyValueSpecification",
            "/Quantity",
            "/Rating",
            "/Reservation",
            "/Role",
            "/Schedule",
            "/Seat",
            "/Series",
            "/Service",
            "/ServiceChannel",
            "/SpeakableSpecification",
            "/StatisticalPopulation",
            "/StructuredValue",
            "/Ticket",
            "/Trip"
        };
    }
}
