/*
 * Builds the HTML of an e-mail signature, and of an out-of-office reply, from a SigState, and
 * turns that HTML into several output forms. Build puts together a fixed sequence of blocks:
 * person, contact, two data-protection notices, legal register text, logo and environment note.
 * BuildAbsence places its own paragraphs ahead of Build's output, and CurrentHtml picks between
 * the two. The result then goes to one of three outputs: ToClipboardHtml and
 * PrepareFragmentForClipboard for the clipboard, ToPlainText for a text version, or ToProfile for
 * a Profile with cid-referenced images. The three embedded PNGs are shared by all paths, and
 * export recognises them by the exact src strings that Build writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace BelneLin {

  /// <summary>
  /// Static and stateless apart from the read-only tables and the temp image folder that
  /// PrepareFragmentForClipboard fills, so every method can be called in any order.
  /// </summary>
  public static class SignatureBuilder {

    // ---------- Standards ----------
    public const string DefaultLogo = "https://media.example/logo-2251x810.png";
    /// <summary>
    /// Used by Build whenever DsgvoUrl1 is empty, so the first data-protection notice always has a
    /// link.
    /// </summary>
    public const string DefaultDsgvoUrl = "https://www.sozialwerk-nord.example/datenschutz";
    public const string DefaultMeetUrl = "https://sozialwerk-nord.example/datenschutz/datenschutz-online-meetings";
    /// <summary>
    /// Fallback first line for the green notice; because it is non-empty, an enabled notice always
    /// has at least this line.
    /// </summary>
    public const string DefaultGreenLine1 = "Bitte drucken Sie diese Mail nur aus, wenn es nötig ist – der Umwelt zuliebe!";

    // ---------- Bilddaten ----------

    private const string LogoPng = "iVBORw0KGgoAAAANSUhEUgAAANQAAABMCAYAAAAV65k2AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAABMVSURBVHhe7Z0JlGR3VcZfVf2nQiaTXt57nYlBkAiKa2IQNxQXDiq4EtSEsLohu4oIGlQEggloEsImqIlBwEgUYwKCQkISlslgiEYSITATTWYyW09319JV1T09JGm/X/W7yT+VmZ7uruqezMz9zvlO1Vvqrfe721sqcTgcDofD4XA4HA6Hw+FwOBwOh8PhcDgcDofD4XA4HA6Hw3F0Yz5JyrXkxKGdyfpsW7JhZD45IxSTBobxJDlhd3L82F1JtvGuZMMw6ywmPRIwLH6TWOoOORzLRUvGXS+nZ+4tpxdMltOrmiG/fjqkn2+G7MapkF0zXh65qFXKnldPNmBoK0ItDJ9WC9nLJsrppY2QXtsI+WYt/wvNkN4wVUk/MlEefVO7PPoMxFb85LCgXC4/Sx9/Jx7W7XAcgaglI4/ZV0nPbYTsS62QddrVfN7YKvjAcMjn6iHb2k5GLq4n+RnFIhYFkadVSp8+HbIPaR07m1pOp1jedEFbfrGOpubb1JHwiFzFYtYUpVLpufr4V3FDd4TDsRR0yvmZM9X8NnG+Ie6pZvM7xXsK7ujhbrGm+WarY/My+N2z5dE3NpP1abG4h2Fvkj2hE/LLFIVmENGkuKtYVrx8Wx/rHtc8iKyjdewL+acnkvTHisWtGSSos/TxEdEjlOPQUNQozVTS18pgp4lAGPN2EUEhLCIFkWSqoEWRuoiomJfx+2X0MyH7ZD3kpxeLfgDt0shPt0P+lTnNs0fz8ht+27t8BLqw/LHuNFs+QpvRuNmQ75krpecUi10TuKAcy0Kjkr9hJozdi0HfLcMlMiCsZjXrqMbZ1ChnF3ZC+pKp0vA5EyF9biuMvVL11XtV99yqefYjAIswCEZp2lcnSg9GkoZ+J6FNIohtD1l+PjsZ0lua5ewdSi9frtTuOTUtvxGGX6F1XqLvN2v5+0zk/JZ1aVmtdil9QbH4VYcLyrFkNEvpCxU59k/IUBET0aMbMWhClNNn359sXF/M+jCQ3jVLoy9qh2wzaSK/xehn9akaaWstyU9rKDIhJiIQy2c97XVj86q9bmyVsrMXq4voLKreOkfbdxMpIukhy2dZsyHbUy8NrUn654JyLAnTSfrEZki3mbFTr0hI9zXK6YWN5ITRYrZDop2kJ0+XRy5SqjdHlMPoSdfGQ3rH3pDdE4+jyTBdyc9tJBtGip8fEu0k26iI9X4i1S6RbUXAEuXmnetPzorZVg0uKMchQd2ktO19+2SYpFN4/24aVk7P/2NNK2ZbFpSyvViCqVNbISCEtFdEAE2le9Mh3z1TTn+5mH1Z2JkkxyvqXY6QLL2kGTJdSV9XzLJqcEE5DomJkD1ZBjqB0VP0k1I1Kuk1O5OTjy9mWREaSuM61bGGLTeKTLtI/4rZVoTx5FEblV5uQvgsm+Wqxvva9mT0lGKWVYELynFITJWzN1Pr4O2JIkqfphrJ6PcVk/vCdBh5qQQ0R01FzaR6p0Y9VkzuC5Pl9Ew5gg7LJqoqXb1vKmS/WUxeFbigHIuC+qgZss/RmrZ6RKneB5UGDgyqwy74+nH5wrIrI68uRvcNbWOYDOl11lnk+tTEuvTKK1fxViUXlGNR7EqGnjQZsjrRgxa2ap575eXPLiYPBPVkw/Achq808osSQTF6IKhXRl4zLyGRps5XT6KNvnMiWf/EYvLA4YJyLIrJ0vALaBxQ2PPZqOTbdyXptxeTB4btSf74HcnINxaDA0MjGTq1Wc7Oq4f8La2Qvm22nJ/fSPJvLiYPHC4ox6JQ1Hg93p3CvtvZC9lntyTr82KyowcuKMeiqJfzS6g9rLs3VUmvvitJjismO3rggnIsilpIL+NuCATF5/i69AquSxWTHT1wQTkWxVQYvdRSvgVBZR+WoB5JD/QNEn3vlwvKsSgaIbsoTvnqIf0odyIUkwcFOnvPE98oniu+vvj+NNHww+KbRKb9qWg3vHI70R+IbxPfIl4gMt93iOA08XyRaczD7+OLu08QXyG+R3y/+JfiS8QxcdlwQTkWxfS6sdfFTYnpkG0eT7KNxeRB4XvFKZHLWzH/RjS8VYynfVwEvyDG441nigBhxuO/LJpYeBjwa2I83Xi9+G3isjAAQZFOH00pNTc0P170uhvsLWVn89wR16C4RagWsj07wtDDnmHqE0QcM2SEta/4/kHRQHSxeeA7RGDj7xPbxfeW+FMi+Ccx/t2FIvh5sSnG03p5pVgRl4w+BMWdJ0TIj4qfED8kvlJc9Rt6VxncmfI/4pO7Q8c6xpPuuxwmeGIWUXFP3EQpe34xeRCgBX+riAHXRQxqohjmuwEhxMb+22JV/FwxvFf8UvEdofyoyOMkRCT7DUJ9hsjd6/9VjIOI8b3in4kmSlgTl+U8+hAU0ZJ1XiviLD4m7hf/XTwsj/MPCL8nNsSndIeOdWxPThhth/QGGhILtx5xJ3h2+UrvMj8AfkXEoDGmr4jniZ1iGOOyVOES0Qwd/qx4qkg0YvgmkTSQ7wgBj/gkMU4lvyoiQrymjYO3iEQimhImbjgr/pK4ZPQhKJ4sZluf3h1aqCvfILIdlr6C+E6Sx4gnLnx9ALxW4HHigda/rvgE/I5aMo7ApPKkZwe7W4Vjx4t2TuoOPRR2/MA3iHatEse3R6SWBUw7WMnAeh8tfpfIfDGwg0ctfH0IWCeOszeTYN+4UaDXThmOjwPb8q3iSlP05WMijJxnj0KQ9k1W8h17kiGMuV+wc1eJZsBXiC+Phj8rDomACGLjEREej0hp494n/kPxfVKk/mH614txkJqMA89LVGwcfLMIODFfEG08EY1myZIxAEHhKAw/LhIxOSYGHkG5SKT5wjR7JAXD+h3xNvFOESfxM6IBY71M5F7JF4t3iKyP1JI7X2jsbBNxZpyHk8UYpKSfFKk5/1ek0RM/UMp+Xy6+ViTDuFQEpK07RZwY0/mOwNiH+BghAFLdHeJ2kW2hkWQNMM7DJvEnu0MPgnLh86K9UQux/62I8/w/8cMiTsLAbWd/L/J2Kupr1jMjYmtrk5burY48tVHNGhMSFLcg0ZyYqoy8ppjcD3qbEXTXONk2/EXRvCEnw8ZzoL6zZxydun8uvnPCuL2Ik27TIZ6eA8pJs3GkVc8UAd4xblJwoJd153ufgsIRWIQCpKAYZ5x2vlNk224WqbksehHp+T1dTKIqTZVx0bqdOJL/EO8VrxOVZHQ7muz/PSKpJWJ4l8jyYxHjxUmRrxYxRMTMPLENmCNEqB8ohsFviTgmRMj2ErGYzrzx+z6IqheLLxNpNJHi4wxtnqeK/IZtNmAbpPRsGxEMB41YbhefI7Ju7Is62oT5PSLHheOKM/99EWGR1Vwj9n3p5JDYkjy2Wg/pv9kFXp7anapmt/KyyWKWlQKD4SBBPCMi+d1oHAcGIwcWfSAeiRSC6QwjINrqHy+G8TrfLf5LMQzxjJwAmhGWYtq8Fm3xwhxsmzYtxq37Q6IPQSEIIg5emmh8o4jj+EUxxttF9oV01kD0wcMSWQwYDrUkwgEYymaRCGwpFykUx5BxVqeRqlGP4owMiIPjFKdqCBZDttelvVTEKNmPGEQoaihqRMNjxbtEhHkwkJJSArC/gO3HIeBIbJ2IDNERmQGOh+gWHzNKCJyGOSXsZrdIBCWFNVCzbhEPlFYOHs2QPV9RqvtcEWyLk2HUdmQl4OTE9cp/iqQQcZub1MXCdZwaYrB4YevSkYogCoyQ4a0iXb7/LoYh0Qsv/YfROPhp0YwJY6Busmkc+GXdmd6HoHg6GafyGRHngZEjHC4XxHUSEQpDi40bx7ZLxPioq/D2GBvjrFOKQXKM2TYD+40o8OoGHBgRi3TLQFQgcnOMWTakA4rDMYeH6Fjf93eHHgQRieMYR1myB1Iy9i0G4xEg66YxQxT5C9HANUqisDkT0tQ5kZoLkBayDZx7tpE0kJSYc2mRHEGxf/HT29gF0YltGvQ11gNjIhneUK+mm1rVheeieMaoHvKte5KxldZShHIOhhmveas4TeNEEGlAXPdwEZaDbsNcyKVzhwdjmDSA1DFOJ18lgr8SbRwkbbQwjzePp+ENlyWMAdRQcY3wGyLeFUMyICiMGy9v4DsRBEMhnUOUHAuMzwySfaSuwnCsUOddIDidf+wOLYBCHiH3CopzhcO6QaSzSiTgt9Y8IFUjU6C7GgNBEfV/sDu0AC6mEw3iCEWGgUEjcMREvcv2c1nEgCjZDlI5QJr6KdEiza+LOET2kwjKccAW2C57AhxBkfL/SXdoAUR4IhTp6toICjTCyFm0zXcXqR9P8TbL6buLycsBBwAPFxsvaQ4RggNk46xbhwEQhRhHiCe/tvQOg6MVTg5tbXNqLwzJloOhWsGJsdt4SEoAMLjea1bxheUlYQCC+rnu0AJIPzAIoqvhQIKioMdoKMZ/QPyh4pO0z2pQvPBKBfXXIkb4EyLLhtS/RBRzRv0KCkdARkKEBURPtpf9NXCOaUyQrhGhSU2pgQy/JnIMERbbSOOK804daUJBlI8MQe1ONq5vVdKr9ylK8f6HcbFZTWcny0MUqssBJzqOHpBiGcbjSIHwXJw0PCPjSDOIMqQ9DHNiMCjyag4I46gVuIZly8GjYuAYVTwekmIADDRuSEAK22VhwE0JvD+RgO6c4UCCwgg4HhT9B0M/giINJ1vobWXH6EdQGDRNC5ypge4uDtIu4BtI89gPohQ1JsI2cOxIE+PLDL145AgKjCfrnzIdskna54iK1E/11e21ZCQ+wYcCUSE23IMRgRGquW6AZ2IcXonoZBdgrSbAE+PhGEetENdPfy4CPBydKhsPrVPV22Ln6j5CXRb6EBRFO11FTjTtcgRGmkuHLC6ySb8o6Hv/eIHuHvNicNQxdC5xFlbjICgMlKaHRRWuWSFEmjcGziPCjusbHCDj2B6aNHh/BBQ3bEipySjY9hh2YRfHaOC6z92i3bUCOC+sg8sGGD2pHtkH7fUY7Bv7z7nGOXBODdSaXI/E4SAqmkycV54wt7SQfcGGKBMMCIr0EYGuraBAo5L+EdeluHOCa1O8Xqwe0ituSk5ZSoeELlJ89wIdNyuWOWF4OZsGiX4slzSOYe6moOlg000QFKF4c8ZRS1gExEjp7AE8Mx7efgvxdnhgi25GDGHZ6ENQpHpsN7UQtQT7grHjiU0AAOfA8ep9uhmPTgOC44O3xwvTwfsWESAouqNEI1seEQpHxb+FGHAiNIto3sTgOhIFP9uI4bGeuLVOzYqRx8IBbD/HNn6pD6ki9WkcJUjNWC/7zydpJmmgpeQGBMS1JRyq1VIxEBy/JyqyPUQsMhq7mEsDg+2JmxIIimPH8VmbLl+M+2lQhPRTvOuOKMU7xTvrxuZrlTw+QAfDC8U4tcMrke9j7HhMisnYsJmfdM7qozg1pMtHNwvQjbOWd7x8vJXVEYCIhye36QciEfCgf2SwGPoQFPvIPlA0Q7y4XdSOgZCoCTCCXmA01A14ZPazV3Q0eOIbfhEW64yjHcKj0XSgewjpuHJdDrKNcduZ+Vl+734jWtYRGyrbTtrXe9mFYS5GI0rsgfN2oDST+bjEcrBowrljORwHomncJWU7EFVsE4BjhVM+PKgn+emtkN1NykfXj5e4dELWboTh+HpDLzAabieKjZf6xoyDk2LCMXKxkfF4xXg8ZF47WKQJRKPeeWLvCzAYvBMetndeOkh4v950asnoQ1COYx2N0shZElGHG2cRFR1A/qqmUUrjwjoGre0XieTf3BVByhCnCFyHohFg07n7gWsOeCKEauPtt/F6SCXp7nCB0eZhfmu79+JHRO6VozNG14icmpZ1XyHfBeXoC43ywktcSPtI/7gtSaLa0giDeRHmkQYXlKMv8MKWWhi9lMYE9/kRqXgpZrOa3T6XDJPnHlNwQTn6Bi+qbIb0qv0SFV0/LvrSBeyE9JZWOLZE5YJyDASdZPTRnZBfO1eICnInxey69OZjSVQuKMfAwJ9Yt0N2I3dSPBipxnhb0m3HSk3lgnIMFPVk4+P2hfwGIhU11QOiCtmWVpIu61GIIxEuKMfA0agOnSpRXUekMlHRqJgN2T2dcrrYfVZHPFxQjlWBaqpTWiH7GN0/np+y61SzYazWCSnXio5KuKAcq4b7ecFLNf8AtyjZ333ySrJ2NdvfLqcXTyZD8S0hRwVcUI5VxR3J8IZGOX37TMj3c4c6ouKxj5l1Y/OtSn71av61zOGAC8qx6rg+SSpK814lUdW494+aitqKtnon5LfNlkZ732RzxMIF5VgzTJdHnyUB3UkKGDcrOiGrzVRGXo3wilmPWLigHGuKdsjPaITsM3QA+TNpUkAaF62QbRnAW5QOO1xQjjXHniQ7aTpk72yprur+zahYC9ntd7qgHI6VgVc5t0vpr9ZDvo0/k9bnl4+Gvxp1QTkOKySk0+dC9ol2yLZuSY6z9x8csZCgeIcB7yewlzE6HGuLWnLi0PS69NlHyZ9h80AjD0PGL6R3OBwOh8PhcDgcDofD4XA4HA6Hw+FwOBwOh8PhcDgcDofD4XAMHEny/2kbn7F7BLG/AAAAAElFTkSuQmCC";

    /// <summary>
    /// Base64 PNG embedded as a data URI in the greeting line. ToProfile and
    /// PrepareFragmentForClipboard find it again by rebuilding the same src string.
    /// </summary>
    private const string HeartPng = "iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAAOUlEQVR42mNgGFRgB4PkfxgmRQ5DAbpCfHI4FRCDh5MB5BhCdEwQrZlYQ0hOUCRrxmUIRUmbYVADAC7BzqGnfojpAAAAAElFTkSuQmCC";

    /// <summary>
    /// Base64 PNG for the icon in the green notice, handled by the export paths in the same way as
    /// the heart image.
    /// </summary>
    private const string UmweltPng = "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAJVSURBVHhe7ZotUwMxEIZXIiuRSCQSWYnkJyD5Cbicq0TWMAOuBo8sDllZiaysREK22Rvm9ra9XJu7ZpO8M0/LHPeRd5t0d+8KReeWgUv6K0Oh+Qq+7fs1bclMFSwsv5Yv2pKRDNyReYeBR/pPBjIwsaY3jQBU8LNbElmogjkzX/NBeyQsA1PB+D8GHmjPBGXgwppct0w32aS7FCqYMbP7WNARCcnAjWB0P5glkpGb+quWycPgUpjQGZTLwJNg0Ic5nUGxsMzFHC8b7AazhmphmSsZ82e9W0IqheWtbKovMzqjIrlO7/ipz8EsokpY1kpGjmelZyngp2/skJu82FfJmIyBd3Y8ovS+gasDukpgTkIlsX8JzEmgJO5bAnNUl8Ru6vctgTmKS2L84pJN9eWVzqhIp5bAHHUl8eklMAdvn6upA47t/rp4pitELANXdqDhpj7HwC1dKVJVsGwNOiwRd4fhur8uIuwOXfe3ZQMdCnyIEll3GL776yKi7lDu/rAIOrUKrMEU2D5/1N0hPuGRzRwHplY1cqkw9PcBrvvIU2Ct8FVgjYIbpLg25cGHIuLGCKeoPOiwGLinK0Yk96OH79Zgh2FrrxfZ7TKcmvJgh2JJV45AoVOeL1GkxmFSni8RpMbhUp4vZ0yNw6c8X86QGsdKeb6MmhrHTXm+jJgax095voyQGve1vv14s3wycJu0b18UPEDFgfJPD7dloxIAa7YEoASgBKBBCYB9zUYlANZsCUDeAZjuDDeJ5BcgOBj+6aQE+juoEgC7g3RgKnQGoCgnAfwBvIfVKCgcctsAAAAASUVORK5CYII=";

    // ---------- Daten ----------

    private class RegistryEntry {
      /// <summary>
      /// Company name in the bold heading; Build compares it to the selected company through Norm.
      /// </summary>
      public string Name;
      /// <summary>
      /// Register lines printed under the name. Index 1 is the register-court line, which Build
      /// keeps alone when a group heading is shown, so each entry needs at least two lines.
      /// </summary>
      public string[] Lines;
      public RegistryEntry(string name, string[] lines) { Name = name; Lines = lines; }
    }

    /// <summary>
    /// The order is fixed: Build reaches entries by index 0 to 5, one per SigState company flag, so
    /// reordering or inserting entries changes which flag prints which company.
    /// </summary>
    private static readonly RegistryEntry[] Registry = new RegistryEntry[] {
      new RegistryEntry("LANDAREN Kreisverband Bremerhaven e. V.", new string[] {
        "Sitz des Vereins: Musterstraße 1, 12345 Bremerhaven",
        "Eingetragen beim Amtsgericht Bremen unter VR 496 BHV",
        "Geschäftsführung: Sabine Beispiel und Erik Muster",
        "Vorsitz: Dr. Ulrich Probe" }),
      new RegistryEntry("LANDAREN Arbeiterwohlfahrt gem. GmbH", new string[] {
        "Sitz der Gesellschaft: Musterstraße 1, 12345 Bremerhaven",
        "Eingetragen beim Amtsgericht Bremen unter HRB 1925 BHV",
        "Geschäftsführung: Erik Muster",
        "Aufsichtsratsvorsitz: Dr. Ulrich Probe" }),
      new RegistryEntry("LANDAREN Pflegedienste GmbH", new string[] {
        "Sitz der Gesellschaft: Musterstraße 1, 12345 Bremerhaven",
        "Eingetragen beim Amtsgericht Bremen unter HRB 3613 BHV",
        "Geschäftsführung: Erik Muster" }),
      new RegistryEntry("LANDAREN Sozialdienste GmbH", new string[] {
        "Sitz der Gesellschaft: Musterstraße 1, 12345 Bremerhaven",
        "Eingetragen beim Amtsgericht Bremen unter HRB 3615 BHV",
        "Geschäftsführung: Erik Muster" }),
      new RegistryEntry("LANDAREN Soziale Arbeit GmbH", new string[] {
        "Sitz der Gesellschaft: Dorfstraße 3, 12351 Loxstedt",
        "Eingetragen beim Amtsgericht Tostedt unter HRB 111418",
        "Geschäftsführung: Erik Muster",
        "Aufsichtsratsvorsitz: Dr. Ulrich Probe" }),
      new RegistryEntry("LANDAREN Service GmbH", new string[] {
        "Sitz der Gesellschaft: Musterstraße 1, 12345 Bremerhaven",
        "Eingetragen beim Amtsgericht Bremen unter HRB 31293 HB",
        "Geschäftsführung: Sabine Beispiel und Erik Muster" })
    };

    // [kurzname, strasse, plz, ort] – Kurzname dient zum Verknüpfen
    private static readonly string[][] OrgAddresses = new string[][] {
      new string[] { "geschäftsstelle", "Musterstraße 1", "12345", "Bremerhaven" },
      new string[] { "zentralverwaltung (gst)", "Musterstraße 1", "12345", "Bremerhaven" },
      new string[] { "it-abteilung", "Beispielweg 39", "12345", "Bremerhaven" },
      new string[] { "pflegezentrum lotte-lemke-haus", "Lindenallee 2a", "12345", "Bremerhaven" },
      new string[] { "lotte-lemke-haus", "Lindenallee 2a", "12345", "Bremerhaven" },
      new string[] { "lotte-lemke-tagespflege", "Lindenallee 2a", "12345", "Bremerhaven" },
      new string[] { "pflegezentrum gerhard-van-heukelum-haus", "Ahornweg 2", "12345", "Bremerhaven" },
      new string[] { "gerhard-van-heukelum-haus", "Ahornweg 2", "12345", "Bremerhaven" },
      new string[] { "pflegezentrum villa schocken", "Hafenstraße 106", "12347", "Bremerhaven" },
      new string[] { "villa schocken", "Hafenstraße 106", "12347", "Bremerhaven" },
      new string[] { "haus alte liebe", "Am Deich 31", "12349", "Cuxhaven" },
      new string[] { "birkenhof", "Dorfstraße 3", "12351", "Loxstedt" },
      new string[] { "birkenhof-tagespflege", "Dorfstraße 3", "12351", "Loxstedt" }
    };

    /// <summary>
    /// Choices for the department field; only some of them have a matching row in OrgAddresses, so
    /// FindOrgAddress returns null for the others.
    /// </summary>
    public static readonly string[] OrgFacilities = new string[] {
      "Geschäftsstelle","Zentralverwaltung (GST)","IT-Abteilung",
      "Ursula-Kaltenstein-Akademie","Pflege- und Servicezentrale",
      "Pflegezentrum Gerhard-van-Heukelum-Haus","Pflegezentrum Lotte-Lemke-Haus","Pflegezentrum Villa Schocken",
      "Haus Alte Liebe","Birkenhof","Birkenhof-Tagespflege","Lotte-Lemke-Tagespflege",
      "Anderland","Bürger 208","Wurster Straße 57","Wohngemeinschaften für Demenzerkrankte",
      "Kita Ferdinand-Lassalle-Straße","Kita Pfiffikus","Krippe Villa Minikus","Kinder- und Therapiezentrum Max & Moritz",
      "Therapie- und Förderzentrum Kramelheide","Familienzentrum Louise-Schroeder-Straße","Die Lerche",
      "Willkommen an Bord","Hamme Lou","KLIPPO",
      "Flexible Hilfen","Familienkrisendienst","Jugendhilfestation Cuxhaven","Jugendhilfestation Hagen","Jugendhilfestation Süderwesterwisch",
      "Kreisjugendwerk der LANDAREN Bremerhaven","Schulassistenz","Sprachförderung Grundschule","Deutschförderung Grundschule",
      "Netzwerkhaus Loxstedt","Haus am Sollacker","Vitalzentrum Dorum","Tagwerk","Tagesstätte Boje",
      "Suchtberatungszentrum","Kontaktladen JumpIn","Ambulante Suchttherapie",
      "Migrationsberatung für Erwachsene","EU-Beratungsstelle","Jugendmigrationsdienst","Beratungsstelle Marie","MiA – Migrantinnen stark im Alltag","Sprachagentur",
      "CulinLANDAREN Bremerhaven","CulinLANDAREN Cuxhaven","Organisation Hauswirtschaft","Hygienemanagement"
    };

    /// <summary>
    /// Compares through Norm, so case, spaces and dots are ignored: "Zentralverwaltung (GST)" and
    /// "zentralverwaltung(gst)" both match the same row. Returns the whole four-element row, key
    /// included, or null when nothing matches; null input is treated as empty.
    /// </summary>
    public static string[] FindOrgAddress(string orgValue) {
      string key = Norm(orgValue ?? "");
      foreach (string[] entry in OrgAddresses) {
        if (Norm(entry[0]) == key) return entry;
      }
      return null;
    }

    // ---------- Format-Helfer ----------

    public static string Esc(string value) {
      // The ampersand is replaced first so that the entities added by later replacements are not
      // escaped again. Single quotes are left alone, which works because every attribute this
      // class writes uses double quotes.
      return (value ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    /// <summary>
    /// Wraps a fragment in the Windows clipboard HTML format, whose header gives byte offsets into
    /// the whole payload.
    /// </summary>
    public static string ToClipboardHtml(string fragment) {
      string pre = "<html><body>\r\n<!--StartFragment-->";
      string post = "<!--EndFragment-->\r\n</body>\r\n</html>";
      string header = "Version:0.9\r\nStartHTML:{0}\r\nEndHTML:{1}\r\nStartFragment:{2}\r\nEndFragment:{3}\r\n";
      // The header is measured with ten-digit placeholders, and the real values are later written
      // with D10 padding, so the header length stays the same and the offsets remain correct.
      // Measured this way the header is 105 bytes, so StartHTML is 105 and StartFragment is 105 +
      // 34 = 139.
      int headerLength = Encoding.UTF8.GetByteCount(string.Format(header, "0000000000", "0000000000", "0000000000", "0000000000"));
      int startHtml = headerLength;
      int startFragment = startHtml + Encoding.UTF8.GetByteCount(pre);
      // Offsets are counted in UTF-8 bytes, not characters, so each umlaut in the fragment moves
      // EndFragment by two.
      int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
      int endHtml = endFragment + Encoding.UTF8.GetByteCount(post);
      string head = string.Format(header, startHtml.ToString("D10"), endHtml.ToString("D10"), startFragment.ToString("D10"), endFragment.ToString("D10"));
      return head + pre + fragment + post;
    }

    /// <summary>Schreibt die Signaturbilder in Temp-Dateien und ersetzt ihre Quellen durch file://-Links.</summary>
    public static string PrepareFragmentForClipboard(string fragment) {
      // Returns null or an image-free fragment unchanged, without touching the file system.
      if (fragment == null || fragment.IndexOf("<img", StringComparison.OrdinalIgnoreCase) == -1) return fragment;
      string dir = Path.Combine(Path.GetTempPath(), "LANDAREN-Signatur-Bilder");
      Directory.CreateDirectory(dir);
      // The delegate reassigns the captured fragment variable, so each call works on the result of
      // the previous replacement.
      Action<string, string, string> swapImage = delegate (string needle, string file, string base64) {
        if (fragment.IndexOf(needle, StringComparison.Ordinal) == -1) return;
        string path = Path.Combine(dir, file);
        // An existing file is reused and not overwritten, so the images are written only once per
        // temp folder.
        if (!File.Exists(path)) File.WriteAllBytes(path, Convert.FromBase64String(base64));
        fragment = fragment.Replace(needle, "src=\"" + new Uri(path).AbsoluteUri + "\"");
      };
      // The needle is built from the unescaped DefaultLogo. This matches Build's Esc(logoUrl) only
      // because that URL contains no characters Esc would change. A custom logo URL is left as it
      // is.
      swapImage("src=\"" + DefaultLogo + "\"", "landaren-logo-212x76.png", LogoPng);
      swapImage("src=\"data:image/png;base64," + HeartPng + "\"", "herz.png", HeartPng);
      swapImage("src=\"data:image/png;base64," + UmweltPng + "\"", "umwelt.png", UmweltPng);
      return fragment;
    }

    // HTML → reiner Text
    public static string ToPlainText(string html) {
      string text = html ?? "";
      // Only the tags themselves are removed; any text between style or script tags stays in the
      // output.
      text = Regex.Replace(text, @"<(?:img|style|script)\b[^>]*>", "");
      // Line breaks come only from these four exact spellings; other forms of br have no line
      // break and simply vanish as tags on the next line.
      text = text.Replace("<br>", "\r\n").Replace("<br />", "\r\n").Replace("</div>", "\r\n").Replace("</p>", "\r\n");
      text = Regex.Replace(text, "<[^>]+>", "");
      text = text.Replace("&nbsp;", " ");
      text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
      // Any run of two or more CRLFs becomes exactly two, so at most one blank line is left
      // between paragraphs.
      text = Regex.Replace(text, @"(\r\n)(\r\n)+", "\r\n\r\n");
      return text.Trim();
    }

    static string Norm(string s) {
      // Lower-cases the text and drops spaces and dots, so "LANDAREN-IT" and "landaren - it."
      // become different keys ("landaren-it" and "landaren-it" only if the dash spacing also
      // matches).
      return (s ?? "").ToLowerInvariant().Replace(" ", "").Replace(".", "");
    }

    static bool IsValidEmail(string v) {
      return Regex.IsMatch(v ?? "", @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$");
    }

    /// <summary>
    /// Only called by CorrectMail with the pattern [äöüß], so the default branch handles ß.
    /// </summary>
    static readonly MatchEvaluator FoldUmlaut = delegate (Match mm) {
      switch (mm.Value) {
        case "ä": return "ae";
        case "ö": return "oe";
        case "ü": return "ue";
        default: return "ss";
      }
    };

    public static string LinkifyUrl(string u) {
      u = (u ?? "").Trim();
      if (u == "") return "";
      string href = Regex.IsMatch(u, @"^(?:https?:|mailto:|tel:)", RegexOptions.IgnoreCase) ? u : "https://" + u;
      return "<a href=\"" + Esc(href) + "\" style=\"color:#0563C1;\">" + Esc(u) + "</a>";
    }

    // E-Mail-Vorschlag aus dem Namen
    public static string DeriveMail(string n) {
      string name = (n ?? "").Trim().ToLowerInvariant();
      if (name == "") return "";
      // Umlauts are folded before non-alphanumerics are stripped, so "Jörg" becomes "joerg" and
      // not "jrg".
      name = name.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
      string[] parts = name.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (parts.Length == 0) return "";
      string first = Regex.Replace(parts[0], "[^a-z0-9]", "");
      // Only the first and last words are used, so middle names and particles are dropped: "Jo van
      // Ahn" gives "jo.ahn". A single word gives just that word, with no dot.
      string last = parts.Length > 1 ? Regex.Replace(parts[parts.Length - 1], "[^a-z0-9]", "") : "";
      string local = first + (last != "" ? "." + last : "");
      if (local == "") return "";
      return local + "@sozialwerk-nord.example";
    }

    // Anzeigename/Personenkopf aus der E-Mail-Adresse ableiten
    // (vorname.nachname@… → "Vorname Nachname")
    public static string DeriveName(string m) {
      string mail = (m ?? "").Trim().ToLowerInvariant();
      int at = mail.IndexOf('@');
      if (at < 1) return "";
      string local = mail.Substring(0, at);
      // Every run of characters other than a to z and dot becomes one dot, so digits and hyphens
      // split names: "jo-an.li@x" becomes "jo.an.li".
      local = Regex.Replace(Regex.Replace(local, "[^a-z.]+", "."), @"\.+", ".");
      local = Regex.Replace(local, @"^\.|\.$", "");
      string[] segments = local.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
      if (segments.Length == 0) return "";
      // More than two parts are reduced to the first and last, so "jo.an.li" gives "Jo Li". Empty
      // parts were already removed, so indexing [0] on each part is always in range.
      if (segments.Length > 2) segments = new string[] { segments[0], segments[segments.Length - 1] };
      for (int i = 0; i < segments.Length; i++)
        segments[i] = char.ToUpperInvariant(segments[i][0]) + segments[i].Substring(1);
      return string.Join(" ", segments);
    }

    // Schlägt ein korrigiertes Schreiben vor.
    // Korrigiert Umlaute im Lokalteil, bereinigt die Domain und holt unübersehbar falsche Varianten
    // der Organisations-Domain zurück.
    public static string CorrectMail(string m) {
      string t = (m ?? "").Trim();
      if (t == "") return t;
      // Everything is lower-cased after the scheme is removed, so the domain and the typo check
      // below see lower-case text only.
      t = Regex.Replace(t, @"^mailto:", "", RegexOptions.IgnoreCase).ToLowerInvariant();
      int at = t.IndexOf('@');
      string localRaw = at == -1 ? t : t.Substring(0, at);
      string domainRaw = at == -1 ? "" : t.Substring(at + 1);
      // With input "jo@@x.de", the first @ splits off "jo", and this step turns the remaining
      // "@x.de" into "x.de".
      domainRaw = Regex.Replace(domainRaw, "^@+", ""); // führende @-Zeichen entfernen
      int second = domainRaw.IndexOf('@');
      if (second != -1) domainRaw = domainRaw.Substring(0, second); // eine Domain haben nicht zwei @-Zeichen

      string local = Regex.Replace(localRaw, "[äöüß]", FoldUmlaut);
      // Zeichen außerhalb von a–z lassen sich nicht zuverlässig zwischen Vor- und Nachname interpretieren → trennen
      local = Regex.Replace(Regex.Replace(local, @"[^a-z0-9._\-]", " "), @"\s+", ".");
      // Spaces and other disallowed characters have become dots, so "Jü Ko" becomes "jue.ko".
      // Leading and trailing dots are then cut off.
      local = Regex.Replace(local, @"^\.+|\.+$", "");

      // Whitespace, commas and semicolons are removed from anywhere in the domain, not just from
      // the ends.
      string domain = Regex.Replace(Regex.Replace(domainRaw, @"[\s,;]+", ""), @"^\.+|\.+$", "");
      // Tippfehler in der Organisations-Domain werden auf die richtige Domain zurückgeführt
      if (Regex.IsMatch(domain, @"(^|\.)landaren[-\.]?br[e]?m+[e]?rh[a-z]*\.(de|com|net|con|org|dd)$"))
        domain = "sozialwerk-nord.example";

      // If the input had an @ but its domain is empty, the @ is kept, so "jo@" stays "jo@" and not
      // "jo". Repeated dots from any step are then merged into one.
      string result = local + (domain != "" ? "@" + domain : (at != -1 ? "@" : ""));
      return Regex.Replace(result, @"\.{2,}", ".");
    }

    // ---------- Bausteine ----------

    static string Gap(int px) {
      // The 1px font size keeps the non-breaking space from adding height, so the spacer is
      // exactly px tall.
      return "<div style=\"height:" + px + "px;line-height:" + px + "px;font-size:1px;\">&nbsp;</div>";
    }

    // ---------- Signatur-Fragment ----------

    public static string Build(SigState s) {
      // Blocks are added in a fixed order (person, contact, the two notices, group and company
      // legal text, logo, green note), and every block except the first is preceded by its own
      // Gap. An empty block adds neither its spacer nor its content.
      var blocks = new List<string>();

      string prefix = s.Prefix ?? "";
      string name = s.Name ?? "";
      string role = s.Role ?? "";

      var person = new List<string>();
      // The heart image is placed directly before "lichen Dank", so icon and text read together as
      // one word.
      if (s.Greeting) person.Add("<div style=\"font-size:11pt;color:#000000;margin-bottom:14px;\"><img src=\"data:image/png;base64," + HeartPng + "\" alt=\"Herz\" width=\"16\" height=\"16\" style=\"border:none;width:16px;height:16px;vertical-align:-2px;\">lichen Dank vorab und mit freundlichen Grüßen</div>");
      string addrName = (prefix != "" ? prefix + " " : "") + name;
      if (prefix != "" || name != "") person.Add("<div style=\"font-size:11pt;color:#000000;\">" + Esc(addrName) + "</div>");
      if (role != "") person.Add("<div style=\"font-size:9pt;color:#000000;\">" + Esc(role) + "</div>");
      if (person.Count > 0) blocks.Add("<div data-block=\"person\">" + string.Join("", person) + "</div>");

      // Organisationsblock
      bool isCustom = s.Company == "__custom";
      string organizationSelection = isCustom ? s.CustomCompany : s.Company;
      // Unless the custom option is chosen, the company shown in the contact block is fixed,
      // whatever s.Company holds. s.Company is used only to pick the register entry.
      string orgCompany = isCustom ? s.CustomCompany : "LANDAREN Bremerhaven";
      string orgDept = s.Org ?? "";
      string orgStreet = s.Street ?? "";
      string orgZip = s.Zip ?? "";
      string orgCity = s.City ?? "";
      string orgPhone = s.Phone ?? "";
      string orgFax = s.Fax ?? "";
      string orgMobile = s.Mobile ?? "";
      string orgMail = s.Mail ?? "";
      // Web und Facebook gelten immer – unabhängig davon, welches Unternehmen gewählt ist.
      string orgWeb = "sozialwerk-nord.example";
      string orgFacebook = "facebook.de/sozialwerknord";

      // orgWeb and orgFacebook are non-empty constants, so this condition holds and the contact
      // block, with its 12px gap, is always emitted.
      if (orgCompany != "" || orgDept != "" || orgStreet != "" || orgZip != "" || orgCity != ""
        || orgPhone != "" || orgFax != "" || orgMobile != "" || orgMail != "" || orgWeb != "" || orgFacebook != "") {
        blocks.Add(Gap(12));
        var org = new List<string>();
        if (orgCompany != "") org.Add("<div>" + Esc(orgCompany) + "</div>");
        if (orgDept != "") org.Add("<div>" + Esc(orgDept) + "</div>");
        if (orgStreet != "") org.Add("<div>" + Esc(orgStreet) + "</div>");
        if (orgZip != "" || orgCity != "") org.Add("<div>" + Esc((orgZip != "" ? orgZip + " " : "") + orgCity) + "</div>");
        // The tel: target keeps only plus signs and digits: "+49 471 00 00 – 110" dials
        // "+494710000110", while the visible text keeps its spacing.
        if (orgPhone != "") org.Add("<div>Fon.: <a href=\"tel:" + Esc(Regex.Replace(orgPhone, @"[^+\d]", "")) + "\" style=\"color:#595959;text-decoration:none;\">" + Esc(orgPhone) + "</a></div>");
        if (orgFax != "") org.Add("<div>Fax.: " + Esc(orgFax) + "</div>");
        if (orgMobile != "") org.Add("<div>Mobil: " + Esc(orgMobile) + "</div>");
        if (orgMail != "") {
          // An address that fails IsValidEmail is still shown, but as plain text without a mailto
          // link.
          if (IsValidEmail(orgMail)) org.Add("<div>Mail: <a href=\"mailto:" + Esc(orgMail) + "\" style=\"color:#0563C1;\">" + Esc(orgMail) + "</a></div>");
          else org.Add("<div>Mail: " + Esc(orgMail) + "</div>");
        }
        if (orgWeb != "" || orgFacebook != "") {
          var webParts = new List<string>();
          if (orgWeb != "") webParts.Add(LinkifyUrl(orgWeb));
          if (orgFacebook != "") webParts.Add(LinkifyUrl(orgFacebook));
          org.Add("<div>Web: " + string.Join(" | ", webParts) + "</div>");
        }
        blocks.Add("<div data-block=\"contact\">" + string.Join("", org) + "</div>");
      }

      // DSGVO
      string dsgvoUrl1 = (s.DsgvoUrl1 ?? "") != "" ? s.DsgvoUrl1 : DefaultDsgvoUrl;
      // Empty inputs fall back to the defaults, so in practice each notice depends only on its
      // Dsgvo or Meetings flag.
      string dsgvoUrl2 = (s.DsgvoUrl2 ?? "") != "" ? s.DsgvoUrl2 : DefaultMeetUrl;
      if (s.Dsgvo && dsgvoUrl1 != "") {
        blocks.Add(Gap(26));
        blocks.Add("<div data-block=\"dsgvo1\"><div style=\"font-style:italic;\">Unsere Informationspflichten nach DSGVO können Sie <a href=\"" + Esc(dsgvoUrl1) + "\" style=\"color:#0563C1;\">hier</a> einsehen</div><div style=\"font-style:italic;\">" + LinkifyUrl(dsgvoUrl1) + "</div></div>");
      }
      if (s.Meetings && dsgvoUrl2 != "") {
        blocks.Add(Gap(14));
        blocks.Add("<div data-block=\"dsgvo2\"><div style=\"font-style:italic;\">Unsere Informationspflichten für Online-Meetings nach DSGVO können Sie <a href=\"" + Esc(dsgvoUrl2) + "\" style=\"color:#0563C1;\">hier</a> einsehen</div><div style=\"font-style:italic;\">" + LinkifyUrl(dsgvoUrl2) + "</div></div>");
      }

      // Rechtliche Angaben
      string groupName = s.GroupName ?? "";
      string ceo = s.Ceo ?? "";
      string chair = s.Chair ?? "";
      // Company entries are collected only when Register is set; each flag adds the Registry entry
      // at a fixed index, in Registry order.
      var reg = new List<RegistryEntry>();
      if (s.Register) {
        if (s.Verein) reg.Add(Registry[0]);
        if (s.AwogGmbh) reg.Add(Registry[1]);
        if (s.Pflegedienste) reg.Add(Registry[2]);
        if (s.Sozialdienste) reg.Add(Registry[3]);
        if (s.SozialeArbeit) reg.Add(Registry[4]);
        if (s.Service) reg.Add(Registry[5]);
      }
      // The selected company is found only among the flagged entries, so picking a company whose
      // flag is off gives null and no special first place.
      RegistryEntry selected = reg.FirstOrDefault(r => Norm(r.Name) == Norm(organizationSelection));
      bool termAdded = false;
      var legalTop = new List<string>();
      var legalCo = new List<string>();
      Action<List<string>, string> boldTo = delegate (List<string> arr, string t) {
        arr.Add("<div style=\"font-weight:bold;\">" + Esc(t) + "</div>");
      };
      Action<List<string>, RegistryEntry> addCompany = delegate (List<string> arr, RegistryEntry r) {
        boldTo(arr, r.Name);
        foreach (string ln in r.Lines) arr.Add("<div>" + Esc(ln) + "</div>");
      };
      // Only with Group set and a group name is the group block shown, with the fixed seat line
      // and optional management and chair lines.
      if (s.Group && groupName != "") {
        boldTo(legalTop, groupName);
        legalTop.Add("<div>Sitz / Postanschrift: Musterstraße 1, 12345 Bremerhaven</div>");
        if (ceo != "") legalTop.Add("<div>Geschäftsführung: " + Esc(ceo) + "</div>");
        if (chair != "") legalTop.Add("<div>Aufsichtsratsvorsitz: " + Esc(chair) + "</div>");
      }
      // With the group address at top, the per-company Sitz lines are dropped entirely – no duplication.
      bool groupTop = s.Group && groupName != "";
      // Under a group heading, each flagged company keeps only its name and its register line
      // (Lines[1]). Seat, management and chair lines are all left out.
      if (groupTop) { foreach (RegistryEntry r in reg) { boldTo(legalCo, r.Name); legalCo.Add("<div>" + Esc(r.Lines[1]) + "</div>"); } }
      else {
        // With Group set but no group name, the selected company comes first. If it is not in the
        // register, its name is shown with the contact-block address, or with the fixed seat line
        // when no street, ZIP or city is given.
        if (s.Group && (organizationSelection != "" || ceo != "" || chair != "")) {
          if (selected != null) { addCompany(legalCo, selected); termAdded = true; }
          else if (organizationSelection != "") {
            boldTo(legalCo, organizationSelection);
            string sitz = (orgStreet != "" || orgZip != "" || orgCity != "") ? Esc(orgStreet) + ", " + Esc((orgZip != "" ? orgZip + " " : "") + orgCity) : "Musterstraße 1, 12345 Bremerhaven";
            legalCo.Add("<div>Sitz / Postanschrift: " + sitz + "</div>");
            if (ceo != "") legalCo.Add("<div>Geschäftsführung: " + Esc(ceo) + "</div>");
            if (chair != "") legalCo.Add("<div>Aufsichtsratsvorsitz: " + Esc(chair) + "</div>");
          }
        }
        else if (selected != null) { addCompany(legalCo, selected); termAdded = true; }
        // Appends all flagged companies in Registry order; termAdded prevents the company already
        // placed first from appearing twice.
        foreach (RegistryEntry r in reg) { if (!(termAdded && r == selected)) addCompany(legalCo, r); }
      }
      if (legalTop.Count > 0) {
        blocks.Add(Gap(20));
        blocks.Add("<div data-block=\"legalGroup\" style=\"font-size:9pt;\">" + string.Join("", legalTop) + "</div>");
      }
      if (legalCo.Count > 0) {
        // Only one 20px spacer is used above the legal text, whether one or both legal blocks are
        // present.
        if (legalTop.Count == 0) blocks.Add(Gap(20));
        blocks.Add("<div data-block=\"legalCompanies\" style=\"font-size:9pt;\">" + string.Join("", legalCo) + "</div>");
      }

      // Logo
      {
        string logoUrl = s.LogoUrl ?? "";
        // This sentinel value selects the built-in logo URL; any other non-empty value is used as
        // the image URL directly.
        if (logoUrl == "LANDAREN_Logo") logoUrl = DefaultLogo;
        if (logoUrl != "") {
          blocks.Add(Gap(20));
          // Only the built-in logo gets a fixed width, 106×38. A custom logo gets only a height of
          // 38px so its proportions are kept.
          if (logoUrl == DefaultLogo)
          blocks.Add("<div data-block=\"logo\"><img src=\"" + Esc(logoUrl) + "\" alt=\"LANDAREN Bremerhaven\" width=\"106\" height=\"38\" style=\"border:none;width:106px;height:38px;\"></div>");
            else blocks.Add("<div data-block=\"logo\"><img src=\"" + Esc(logoUrl) + "\" alt=\"LANDAREN Bremerhaven\" height=\"38\" style=\"border:none;height:38px;\"></div>");
        }
      }

      // Umweltbox
      {
        if (s.Green) {
          // When GreenLine1 is empty it is replaced by the default text, so an enabled green note
          // always prints a first line with the icon. The second line appears only if given.
          string gl1 = (s.GreenLine1 ?? "") != "" ? s.GreenLine1 : DefaultGreenLine1;
          string gl2 = s.GreenLine2 ?? "";
          if (gl1 != "" || gl2 != "") {
            blocks.Add(Gap(38));
            string gb = "<div style=\"font-size:9pt;color:#008000;\"><img src=\"data:image/png;base64," + UmweltPng + "\" alt=\"\" width=\"20\" height=\"20\" style=\"width:20px;height:20px;vertical-align:-5px;border:none;margin-right:6px;\">" + Esc(gl1) + "</div>";
            if (gl2 != "") gb += "<div style=\"font-size:9pt;color:#008000;\">" + Esc(gl2) + "</div>";
            blocks.Add("<div data-block=\"green\">" + gb + "</div>");
          }
        }
      }

      string sigContent = string.Join("", blocks);
      // The outer div carries the font, size, colour and line height that the blocks inherit, so
      // the blocks set only what differs from it.
      return "<div style=\"font-family:Calibri,Arial,sans-serif;font-size:10pt;color:#595959;line-height:1.35;\">" + sigContent + "</div>";
    }

    // ---------- Abwesenheitsfragment ----------

    public static bool HasAbsenceIntent(SigState s) {
      // True if any date, deputy or facility field is non-empty; any of these alone is enough.
      return (s.Date ?? "") != "" || (s.RepName ?? "") != "" || (s.RepPhone ?? "") != "" || (s.RepMail ?? "") != ""
        || (s.OrgPhone ?? "") != "" || (s.OrgMail ?? "") != "";
    }

    public static string BuildAbsence(SigState s) {
      var parts = new List<string>();
      parts.Add("<div>Sehr geehrte Interessierte,</div>");
      parts.Add("<div>sehr geehrte Damen und Herren,</div>");

      string dateStr = "";
      // Only the digit pattern is checked, not whether the date exists. YYYY-MM-DD is rewritten as
      // DD.MM.YYYY, and any other shape leaves out the date sentence entirely.
      if (Regex.IsMatch(s.Date ?? "", @"^\d{4}-\d{2}-\d{2}$")) {
        string[] d = s.Date.Split(new char[] { '-' });
        dateStr = d[2] + "." + d[1] + "." + d[0];
      }
      if (dateStr != "") parts.Add("<div data-block=\"aDate\" style=\"margin-top:14px;\">vielen Dank für Ihre Nachricht. Ich bin bis einschließlich " + Esc(dateStr) + " nicht erreichbar. Ihre E-Mail wird nicht gelesen oder weitergeleitet.</div>");

      if ((s.RepName ?? "") != "" || (s.RepPhone ?? "") != "" || (s.RepMail ?? "") != "") {
        var rp = new List<string>();
        // A leading "Frau", "Herr", "Herrn" or "Frau / Herrn" is removed, so that RepAnrede is the
        // only form of address and it is not doubled.
        string repName = Regex.Replace(s.RepName ?? "", @"^\s*(frau\s*/\s*herrn?|herrn?|frau)\s+", "", RegexOptions.IgnoreCase);
        string repAnrede = s.RepAnrede ?? "";
        if (repName != "") rp.Add("meine Vertretung " + (repAnrede != "" ? repAnrede + " " : "") + Esc(repName));
        if ((s.RepPhone ?? "") != "") rp.Add("unter der Nummer " + Esc(s.RepPhone));
        if ((s.RepMail ?? "") != "") rp.Add("oder per E-Mail an " + Esc(s.RepMail));
        // The parts are joined with spaces into one sentence, so the connecting words ("unter der
        // Nummer", "oder per E-Mail an") come from each part; with only a phone number the
        // sentence starts directly at "unter".
        parts.Add("<div data-block=\"aRep\" style=\"margin-top:14px;\">In dringenden Fällen erreichen Sie " + string.Join(" ", rp) + ".</div>");
      }

      var org = new List<string>();
      if ((s.OrgPhone ?? "") != "") org.Add("Tel. " + Esc(s.OrgPhone));
      if ((s.OrgMail ?? "") != "") org.Add("Mail " + Esc(s.OrgMail));
      // Facility phone and mail are joined with "und"; this sentence has no final full stop.
      if (org.Count > 0) parts.Add("<div data-block=\"aOrg\" style=\"margin-top:14px;\">Unsere Einrichtung erreichen Sie unter " + string.Join(" und ", org) + "</div>");

      parts.Add("<div style=\"height:14px;\"></div>");
      // The full signature is nested inside the reply, so its own styled wrapper div sits inside
      // this outer wrapper.
      parts.Add(Build(s));

      string content = string.Join("", parts);
      return "<div style=\"font-family:Calibri,Arial,sans-serif;font-size:10pt;color:#595959;line-height:1.35;\">" + content + "</div>";
    }

        // ---------- Aktuelle Vorschau ----------

    public static string CurrentHtml(SigState s, bool absence) {
      // Single switch used by ToProfile, so the exported profile is built the same way as the
      // chosen form.
      return absence ? BuildAbsence(s) : Build(s);
    }

    // ---------- Kurzsignatur (nur Gruß + Name) ----------

    public static string ShortHtml(SigState s) {
      string prefix = s.Prefix ?? "";
      string name = s.Name ?? "";
      // Prefix and name are escaped together after joining; with both empty the result is only the
      // greeting.
      string body = "Viele Grüße" + (prefix != "" || name != "" ? " " + Esc((prefix != "" ? prefix + " " : "") + name) : "");
      return "<div style=\"font-family:Calibri,Arial,sans-serif;font-size:10pt;color:#595959;line-height:1.35;\"><div>" + body + "</div></div>";
    }

    public static string ShortText(SigState s) {
      string prefix = s.Prefix ?? "";
      string name = s.Name ?? "";
      // Same text as ShortHtml, but not escaped, because this is plain text.
      return "Viele Grüße" + (prefix != "" || name != "" ? " " + (prefix != "" ? prefix + " " : "") + name : "");
    }

    // ---------- Mehrteiliges E-Mail-HTML / .eml-Profil ----------

    // Removes data-block markers
    static string StripBlocks(string html) {
      // Removes the data-block markers used to find blocks, so exported HTML carries only the
      // visual markup.
      return Regex.Replace(html, " data-block=\"[^\"]*\"", "");
    }

    public static string WrapPage(string inner) {
      // A full document with a UTF-8 meta tag and an Office conditional block that allows PNG and
      // fixes 96 pixels per inch, so the fragment renders the same when opened on its own.
      return "<!DOCTYPE html><html lang=\"de\" xmlns:o=\"urn:schemas-microsoft-com:office:office\"><head>"
        + "<meta charset=\"UTF-8\">"
        + "<!--[if gte mso 9]><xml><o:OfficeDocumentSettings><o:AllowPNG/><o:PixelsPerInch>96</o:PixelsPerInch></o:OfficeDocumentSettings></xml><![endif]-->"
        + "<title>LANDAREN Signaturvorlage</title></head><body>" + inner + "</body></html>";
    }

    public static Profile ToProfile(SigState s, bool absence) {
      string html = StripBlocks(CurrentHtml(s, absence));
      var images = new List<Picture>();

      string logo = s.LogoUrl ?? "";
      // Only the built-in logo can be embedded, because only its PNG data is stored here; any
      // other non-empty logo stops the export with an exception.
      if (logo != "" && logo != "LANDAREN_Logo")
        throw new Exception("Ein eigenes Logo wird hier nicht eingebettet. Bitte den Web-Generator verwenden oder das Standard-Logo wählen.");
      if (logo == "LANDAREN_Logo") logo = DefaultLogo;
      string logoSrc = "src=\"" + Esc(logo) + "\"";
      // hasLogo is true only if Build really wrote this src, which it does only when a logo is
      // set. The check uses the same Esc form that Build wrote.
      bool hasLogo = logo != "" && html.IndexOf(logoSrc, StringComparison.Ordinal) != -1;
      if (hasLogo) html = html.Replace(logoSrc, "src=\"cid:landaren-logo@signature.local\"");

      // Inline greeting heart (data: URI from the markup) → cid image.
      string heartSrc = "src=\"" + Esc("data:image/png;base64," + HeartPng) + "\"";
      // Rebuilt with Esc exactly as Build writes it, so the match depends on the data URI text
      // being identical; without the greeting there is no match and no attachment.
      bool hasHeart = html.IndexOf(heartSrc, StringComparison.Ordinal) != -1;
      if (hasHeart) html = html.Replace(heartSrc, "src=\"cid:herz@signature.local\"");

      // Green notice icon (data: URI) → cid image
      string umweltSrc = "src=\"" + Esc("data:image/png;base64," + UmweltPng) + "\"";
      bool hasUmwelt = html.IndexOf(umweltSrc, StringComparison.Ordinal) != -1;
      if (hasUmwelt) html = html.Replace(umweltSrc, "src=\"cid:umwelt@signature.local\"");

      // An attachment is added only for images whose src was replaced, and its contentId matches
      // the cid: reference put into the HTML.
      if (hasLogo) images.Add(new Picture {
        contentId = "landaren-logo@signature.local", fileName = "landaren-logo.png",
        base64 = LogoPng });
      if (hasHeart) images.Add(new Picture {
        contentId = "herz@signature.local", fileName = "herz.png",
        base64 = HeartPng
      });
      if (hasUmwelt) images.Add(new Picture {
        contentId = "umwelt@signature.local", fileName = "umwelt.png",
        base64 = UmweltPng
      });

      var p = new Profile();
      p.schemaVersion = 1;
      // Falls back to a fixed suffix when the name is empty; displayName below takes s.Name as it
      // is, even when it is null.
      p.name = "LANDAREN " + ((s.Name ?? "") != "" ? s.Name : "Signatur");
      p.displayName = s.Name;
      p.email = s.Mail;
      p.html = WrapPage(html);
      p.images = images.ToArray();
      return p;
    }

    // ---------- Demo-Daten ----------

    public static SigState ExampleState() {
      // Filled-in sample that exercises most blocks: greeting, built-in logo, first
      // data-protection notice, group heading with management and chair, and the green note. The
      // company matches a Registry name.
      return new SigState {
        Prefix = "i. A.", Name = "Max Mustermann", Role = "IT Back-End-Support",
        Company = "LANDAREN Pflegedienste GmbH", CustomCompany = "",
        Org = "IT-Abteilung", Street = "Musterstraße 1", Zip = "12345", City = "Bremerhaven",
        Phone = "+49 471 00 00 – 110", Fax = "", Mobile = "+49 174 12 34 567", Mail = "max.mustermann@sozialwerk-nord.example",
        Greeting = true, LogoUrl = "LANDAREN_Logo", Dsgvo = true, Meetings = false,
        Group = true, Register = true, Green = true,
        DsgvoUrl1 = DefaultDsgvoUrl, DsgvoUrl2 = "",
        GroupName = "Unternehmensgruppe LANDAREN Bremerhaven", Ceo = "Erik Muster", Chair = "Dr. Ulrich Probe",
        GreenLine1 = DefaultGreenLine1, GreenLine2 = ""
      };
    }
  }
}
