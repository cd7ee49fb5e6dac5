/*
 * Holds the values gathered for one site inspection as settable strings and exposes them as a list
 * of placeholder/value pairs through MakroList. Three read-only properties build coordinate text
 * from their latitude/longitude or N/E pair at the moment they are read. MakroList reads every
 * property, including those three, each time it is accessed, so changing a property and then
 * reading MakroList again yields the updated value. No call order is required.
 */
using System.Collections.Generic;

namespace GartetixXdata.DataInterface.MIG {
    public class MIGSiteInspectionData
    {
        /// <summary>
        /// A new list is built on every read, pairing each $-delimited token with the current value
        /// of its property, 21 pairs in the order written here. Entries whose property was never
        /// set carry null as their value. Changes to the returned list do not affect the object.
        /// </summary>
        public List<System.Tuple<string,string>> MakroList
        {
            get {
                return new List<System.Tuple<string,string>>()
                {
                    new System.Tuple<string,string> ( "$MEV_Name$" , MEV_Name ),
                    new System.Tuple<string,string> ( "$Name_Suchkreis$", Name_Suchkreis ),
                    new System.Tuple<string,string> ( "$Bundesland$",  Bundesland ),
                    new System.Tuple<string,string> ( "$Landkreis$",   Landkreis  ),
                    new System.Tuple<string,string> ( "$Gemeinde$",    Gemeinde   ),
                    new System.Tuple<string,string> ( "$Gemarkung$",   Gemarkung  ),
                    new System.Tuple<string,string> ( "$Flur_Flurstuecks_Nr$",   Flur_Flurstuecks_Nr  ),
                    new System.Tuple<string,string> ( "$Eigentuemer$", Eigentuemer ),
                    new System.Tuple<string,string> ( "$Ansprechpartner_MIG$", Ansprechpartner_MIG ),
                    new System.Tuple<string,string> ( "$IST_Koordinaten_Standortbegehung_Title$", IST_Koordinaten_Standortbegehung_Title ),
                    new System.Tuple<string,string> ( "$IST_Koordinaten_Standortbegehung_Latitude$", IST_Koordinaten_Standortbegehung_Latitude ),
                    new System.Tuple<string,string> ( "$IST_Koordinaten_Standortbegehung_Longitude$", IST_Koordinaten_Standortbegehung_Longitude ),
                    new System.Tuple<string,string> ( "$IST_Koordinaten_Standortbegehung_Formattted$", IST_Koordinaten_Standortbegehung_Formattted ),
                    new System.Tuple<string,string> ( "$Allgemeine_Mastangaben$", Allgemeine_Mastangaben ),
                    new System.Tuple<string,string> ( "$Netzbetreiber$", Netzbetreiber),
                    new System.Tuple<string,string> ( "$Geographische_Daten_AP_Strom_N$", Geographische_Daten_AP_Strom_N ),
                    new System.Tuple<string,string> ( "$Geographische_Daten_AP_Strom_E$", Geographische_Daten_AP_Strom_E ),
                    new System.Tuple<string,string> ( "$Geographische_Daten_AP_Strom_Formatted$", Geographische_Daten_AP_Strom_Formatted ),
                    new System.Tuple<string,string> ( "$Geographische_Daten_AP_Breitband_N$", Geographische_Daten_AP_Breitband_N ),
                    new System.Tuple<string,string> ( "$Geographische_Daten_AP_Breitband_E$", Geographische_Daten_AP_Breitband_E ),
                    new System.Tuple<string,string> ( "$Geographische_Daten_AP_Breitband_Formatted$", Geographische_Daten_AP_Breitband_Formatted ),
                };

            }
        }

        /// <summary>
        /// Plain settable strings with no validation; whatever is assigned, including null or
        /// whitespace, is passed unchanged into MakroList.
        /// </summary>
        public string MEV_Name { get; set; }
        public string Name_Suchkreis { get; set; }

        /// <summary>
        /// 5.1 Geographische Daten Standort
        /// </summary>
        public string Bundesland { get; set; }
        public string Landkreis { get; set; }
        public string Gemeinde { get; set; }

        public string Gemarkung { get; set; }
        public string Flur_Flurstuecks_Nr { get; set; }
        public string Eigentuemer { get; set; }


        public string Ansprechpartner_MIG { get; set; }

        /// <summary>
        /// 9.1 Koordinaten der Standortbegehung
        /// </summary>
        public string IST_Koordinaten_Standortbegehung_Title { get; set; }
        public string IST_Koordinaten_Standortbegehung_Latitude { get; set; }
        public string IST_Koordinaten_Standortbegehung_Longitude { get; set; }
        /// <summary>
        /// Joins the inspection coordinates into one line. A part is left out when its value is
        /// null, empty or whitespace only. For example, Latitude "52.5" and Longitude "13.4" give
        /// "Nord: 52.5 Ost: 13.4", Latitude alone gives "Nord: 52.5", and neither gives an empty
        /// string.
        /// </summary>
        public string IST_Koordinaten_Standortbegehung_Formattted
        {
            get {
                List<string> lParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(IST_Koordinaten_Standortbegehung_Latitude))
                {
                    lParts.Add(string.Format("Nord: {0}" , IST_Koordinaten_Standortbegehung_Latitude));
                }
                if (!string.IsNullOrWhiteSpace(IST_Koordinaten_Standortbegehung_Longitude))
                {
                    lParts.Add(string.Format("Ost: {0}", IST_Koordinaten_Standortbegehung_Longitude));
                }

                // Joining with a single space means a lone part gets no leading or trailing space,
                // and an empty part list returns "" rather than null.
                return string.Join(' ', lParts);

            }
        }
        
        /// <summary>
        /// 7.1 Allgemeine_Mastangaben
        /// </summary>
        public string Allgemeine_Mastangaben { get; set; }
        public string Netzbetreiber { get; set; }

        /// <summary>
        /// 7.7 Geographische Daten AP
        /// </summary>
        public string Geographische_Daten_AP_Strom_N  { get; set; }
        public string Geographische_Daten_AP_Strom_E { get; set; }
        /// <summary>
        /// Uses the same rule as the inspection coordinates, applied to the N/E pair: N is labelled
        /// "Nord", E is labelled "Ost", and blank parts are dropped. For example, only E = "7.1"
        /// gives "Ost: 7.1".
        /// </summary>
        public string Geographische_Daten_AP_Strom_Formatted
        {
            get {
                List<string> lParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Geographische_Daten_AP_Strom_N))
                {
                    lParts.Add(string.Format("Nord: {0}", Geographische_Daten_AP_Strom_N));
                }
                if (!string.IsNullOrWhiteSpace(Geographische_Daten_AP_Strom_E))
                {
                    lParts.Add(string.Format("Ost: {0}", Geographische_Daten_AP_Strom_E));
                }

                return string.Join(' ', lParts);

            }
        }
        public string Geographische_Daten_AP_Breitband_N { get; set; }
        public string Geographische_Daten_AP_Breitband_E { get; set; }
        /// <summary>
        /// Uses the same Nord/Ost construction for the broadband pair. Both values blank yields an
        /// empty string, so the matching placeholder in MakroList maps to "".
        /// </summary>
        public string Geographische_Daten_AP_Breitband_Formatted
        {
            get
            {
                List<string> lParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Geographische_Daten_AP_Breitband_N))
                {
                    lParts.Add(string.Format("Nord: {0}", Geographische_Daten_AP_Breitband_N));
                }
                if (!string.IsNullOrWhiteSpace(Geographische_Daten_AP_Breitband_E))
                {
                    lParts.Add(string.Format("Ost: {0}", Geographische_Daten_AP_Breitband_E));
                }

                return string.Join(' ', lParts);

            }
        }


    }
}
