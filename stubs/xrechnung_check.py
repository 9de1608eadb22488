"""Stand-in check shared by the stand-ins in stubs/ (online validation service and KoSIT validator).

It is not the official XRechnung rule set: a file passes when it is well-formed XML whose root is a
UBL Invoice or CreditNote or a CII CrossIndustryInvoice, and whose specification identifier names
XRechnung.
"""
import html
import xml.etree.ElementTree as ET

CBC = "{urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2}"
RSM = "{urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100}"
RAM = "{urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100}"

# Root element -> (document type, path of the specification identifier)
ROOTS = {
    "{urn:oasis:names:specification:ubl:schema:xsd:Invoice-2}Invoice": ("UBL Invoice", CBC + "CustomizationID"),
    "{urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2}CreditNote": ("UBL CreditNote", CBC + "CustomizationID"),
    RSM + "CrossIndustryInvoice": ("CII CrossIndustryInvoice",
                                   RSM + "ExchangedDocumentContext/" + RAM + "GuidelineSpecifiedDocumentContextParameter/" + RAM + "ID"),
}


def check(data, name):
    """Checks the bytes of one file; returns name, type, identifier, problems and valid."""
    result = {"name": name, "type": "", "identifier": "", "problems": []}
    try:
        root = ET.fromstring(data)
    except ET.ParseError as error:
        result["problems"].append("Die Datei ist kein wohlgeformtes XML (%s)." % error)
    else:
        if root.tag not in ROOTS:
            result["problems"].append("Das Wurzelelement %s ist weder UBL Invoice/CreditNote noch CII CrossIndustryInvoice." % root.tag)
        else:
            result["type"], path = ROOTS[root.tag]
            result["identifier"] = (root.findtext(path) or "").strip()
            if "xrechnung" not in result["identifier"].lower():
                result["problems"].append("Die Spezifikationskennung '%s' nennt keine XRechnung." % result["identifier"])
    result["valid"] = not result["problems"]
    return result


def explanation(result):
    if result["valid"]:
        return "Die Datei ist eine XRechnung (%s)." % result["type"]
    return " ".join(result["problems"])


def report_html(result):
    rows = [("Datei", result["name"]), ("Dokumentart", result["type"]),
            ("Spezifikationskennung", result["identifier"]),
            ("Ergebnis", "gültig" if result["valid"] else "ungültig"),
            ("Erläuterung", explanation(result))]
    cells = "".join("<tr><th>%s</th><td>%s</td></tr>" % (key, html.escape(value)) for key, value in rows)
    return ("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Prüfbericht %s</title></head>"
            "<body><h1>Prüfbericht (Stand-in)</h1><table>%s</table></body></html>" % (html.escape(result["name"]), cells))
