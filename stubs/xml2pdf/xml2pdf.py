#!/usr/bin/env python3
# Stand-in for the XML->PDF converter command of KSEFKONF DODATKOWE XML2PDF: reads a KSeF invoice (FA XML) on stdin
# and writes a one-page PDF 1.4 with the invoice's text, its KSeF number and the QR verification link on stdout.
# Usage: xml2pdf.py QRLINK NUMERKSEF   (exit code 0 = PDF written, otherwise the reason on stderr)
import base64
import hashlib
import sys
import textwrap
import xml.etree.ElementTree as ET

# Polskie litery w kodowaniu CP1250 -> nazwy glifów czcionki Helvetica
POLSKIE = {0x8C: "Sacute", 0x8F: "Zacute", 0x9C: "sacute", 0x9F: "zacute", 0xA3: "Lslash", 0xA5: "Aogonek",
           0xAF: "Zdotaccent", 0xB3: "lslash", 0xB9: "aogonek", 0xBF: "zdotaccent", 0xC6: "Cacute", 0xCA: "Eogonek",
           0xD1: "Nacute", 0xD3: "Oacute", 0xE6: "cacute", 0xEA: "eogonek", 0xF1: "nacute", 0xF3: "oacute"}


def tekst(wezel, sciezka):
    e = wezel.find("/".join("{*}" + s for s in sciezka.split("/")))
    return (e.text or "").strip() if e is not None else ""


def podmiot(root, nazwa):
    p = root.find("{*}" + nazwa)
    if p is None:
        return ""
    nip = tekst(p, "DaneIdentyfikacyjne/NIP")
    return tekst(p, "DaneIdentyfikacyjne/Nazwa") + (f", NIP {nip}" if nip else "")


def pdf(linie):
    tresc = b"BT /F1 10 Tf 14 TL 50 800 Td"
    for l in linie:
        s = l.encode("cp1250", "replace").replace(b"\\", b"\\\\").replace(b"(", b"\\(").replace(b")", b"\\)")
        tresc += b" (" + s + b") Tj T*"
    tresc += b" ET"
    roznice = " ".join(f"{k} /{v}" for k, v in sorted(POLSKIE.items()))
    obiekty = [b"<< /Type /Catalog /Pages 2 0 R >>",
               b"<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
               b"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
               f"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /Type /Encoding "
               f"/BaseEncoding /WinAnsiEncoding /Differences [{roznice}] >> >>".encode(),
               b"<< /Length %d >>\nstream\n" % len(tresc) + tresc + b"\nendstream"]
    wynik, pozycje = b"%PDF-1.4\n", []
    for i, o in enumerate(obiekty, 1):
        pozycje.append(len(wynik))
        wynik += b"%d 0 obj\n" % i + o + b"\nendobj\n"
    xref = len(wynik)
    wynik += b"xref\n0 %d\n0000000000 65535 f \n" % (len(obiekty) + 1)
    wynik += b"".join(b"%010d 00000 n \n" % p for p in pozycje)
    wynik += b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(obiekty) + 1, xref)
    return wynik


def main():
    if len(sys.argv) != 3:
        sys.stderr.write("Użycie: xml2pdf.py QRLINK NUMERKSEF < faktura.xml > faktura.pdf\n")
        return 2
    qrlink, numer = sys.argv[1], sys.argv[2]
    dane = sys.stdin.buffer.read()
    try:
        root = ET.fromstring(dane)
    except ET.ParseError as e:
        sys.stderr.write(f"Niepoprawny plik XML: {e}\n")
        return 1
    fa = root.find("{*}Fa")
    if fa is None or not tekst(fa, "P_2"):
        sys.stderr.write("To nie jest faktura KSeF (brak Fa/P_2)\n")
        return 1
    rrrr, mm, dd = tekst(fa, "P_1").split("-")
    skrot = base64.urlsafe_b64encode(hashlib.sha256(dane).digest()).decode().rstrip("=")
    link = f"{qrlink}{tekst(root, 'Podmiot1/DaneIdentyfikacyjne/NIP')}/{dd}-{mm}-{rrrr}/{skrot}"
    linie = [f"Faktura {tekst(fa, 'RodzajFaktury')} nr {tekst(fa, 'P_2')}", f"Numer KSeF: {numer}",
             f"Data wystawienia: {tekst(fa, 'P_1')}", "", f"Sprzedawca: {podmiot(root, 'Podmiot1')}",
             f"Nabywca: {podmiot(root, 'Podmiot2')}", ""]
    for w in fa.findall("{*}FaWiersz"):
        linie.append(f"{tekst(w, 'NrWierszaFa')}. {tekst(w, 'P_7')}: {tekst(w, 'P_8B')} {tekst(w, 'P_8A')} x "
                     f"{tekst(w, 'P_9A')} = {tekst(w, 'P_11')} (VAT {tekst(w, 'P_12')})")
    linie += ["", f"Razem do zapłaty: {tekst(fa, 'P_15')} {tekst(fa, 'KodWaluty')}", "",
              "Sprawdź, czy Twoja faktura znajduje się w KSeF:"] + textwrap.wrap(link, 90, break_on_hyphens=False)
    sys.stdout.buffer.write(pdf(linie))
    return 0


if __name__ == "__main__":
    sys.exit(main())
