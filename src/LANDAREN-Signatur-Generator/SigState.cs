/*
 * Holds the values of the signature form as public fields with no logic. String fields start
 * empty, except the company and the logo reference, which carry defaults. Each boolean switch for
 * an optional block starts true, except the prefix-chosen flag, which starts false. The generator
 * code that reads and fills these fields is not part of this file.
 */
namespace BelneLin
{
    public sealed class SigState
    {
        public bool PrefixChosen;
        public string Prefix = "";
        public string Name = "";
        public string Role = "";
        public string Company = "LANDAREN Pflegedienste GmbH";
        public string CustomCompany = "";
        public string Org = "";
        public string Street = "";
        public string Zip = "";
        public string City = "";
        public string Phone = "";
        public string Fax = "";
        public string Mobile = "";
        public string Mail = "";
        public bool Greeting = true;
        public bool Dsgvo = true;
        public bool Meetings = true;
        public bool Group = true;
        public bool Register = true;
        public bool Green = true;
        public string DsgvoUrl1 = "";
        public string DsgvoUrl2 = "";
        public string GroupName = "";
        public string Ceo = "";
        public string Chair = "";
        public string LogoUrl = "LANDAREN_Logo";
        public string GreenLine1 = "";
        public string GreenLine2 = "";
        public bool Verein = true;
        public bool AwogGmbh = true;
        public bool Pflegedienste = true;
        public bool Sozialdienste = true;
        public bool SozialeArbeit = true;
        public bool Service = true;
        public string Date = "";
        public string RepAnrede = "";
        public string RepName = "";
        public string RepPhone = "";
        public string RepMail = "";
        public string OrgPhone = "";
        public string OrgMail = "";
    }
}
