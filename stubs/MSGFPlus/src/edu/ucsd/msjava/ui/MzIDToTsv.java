// Stand-in for the MS-GF+ mzIdentML-to-TSV converter (MzIDToTsv -i in.mzid -o out.tsv -showQValue
// 0|1 -showDecoy 0|1 -unroll 0|1): one row per identification item (per protein when unrolled),
// peptides written as "K.PEP+15.995TIDE.R" with each mass delta after the residue it modifies.
package edu.ucsd.msjava.ui;

import edu.ucsd.msjava.msdbsearch.BuildSA;
import org.w3c.dom.*;

import javax.xml.parsers.DocumentBuilderFactory;
import java.io.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.util.*;

public class MzIDToTsv {
    public static void main(String[] args) throws Exception {
        Locale.setDefault(Locale.ROOT);
        Map<String, String> opts = BuildSA.parseArgs(args);
        if (opts.get("-i") == null) {
            System.err.println("Usage: MzIDToTsv -i in.mzid [-o out.tsv] [-showQValue 1] [-showDecoy 0] [-unroll 0]");
            System.exit(1);
        }
        boolean showQ = !"0".equals(opts.get("-showQValue")), showDecoy = "1".equals(opts.get("-showDecoy")), unroll = "1".equals(opts.get("-unroll"));
        DocumentBuilderFactory factory = DocumentBuilderFactory.newInstance();
        factory.setNamespaceAware(true);
        Document doc = factory.newDocumentBuilder().parse(new File(opts.get("-i")));

        Map<String, String> accessions = new HashMap<>(), spectraFiles = new HashMap<>();
        Map<String, Element> peptides = new HashMap<>(), evidence = new HashMap<>();
        for (Element e : elements(doc.getDocumentElement(), "DBSequence")) accessions.put(e.getAttribute("id"), e.getAttribute("accession"));
        for (Element e : elements(doc.getDocumentElement(), "Peptide")) peptides.put(e.getAttribute("id"), e);
        for (Element e : elements(doc.getDocumentElement(), "PeptideEvidence")) evidence.put(e.getAttribute("id"), e);
        for (Element e : elements(doc.getDocumentElement(), "SpectraData")) spectraFiles.put(e.getAttribute("id"), e.getAttribute("name"));

        String out = opts.getOrDefault("-o", opts.get("-i").replaceAll("\\.mzid$", "") + ".tsv");
        try (Writer w = Files.newBufferedWriter(Paths.get(out), StandardCharsets.UTF_8)) {
            w.write("#SpecFile\tSpecID\tScanNum\tFragMethod\tPrecursor\tIsotopeError\tPrecursorError(ppm)\tCharge\tPeptide\tProtein\tDeNovoScore\tMSGFScore\tSpecEValue\tEValue"
                    + (showQ ? "\tQValue\tPepQValue" : "") + "\n");
            for (Element result : elements(doc.getDocumentElement(), "SpectrumIdentificationResult")) {
                String scan = "-1";
                for (Element p : children(result, "cvParam")) if ("MS:1001115".equals(p.getAttribute("accession"))) scan = p.getAttribute("value");
                for (Element item : children(result, "SpectrumIdentificationItem")) {
                    Map<String, String> params = new HashMap<>();
                    for (Element p : children(item, "cvParam")) params.put(p.getAttribute("name"), p.getAttribute("value"));
                    for (Element p : children(item, "userParam")) params.put(p.getAttribute("name"), p.getAttribute("value"));
                    Element peptide = peptides.get(item.getAttribute("peptide_ref"));
                    String bare = children(peptide, "PeptideSequence").get(0).getTextContent().trim();
                    String[] deltas = new String[bare.length() + 2];
                    for (Element mod : children(peptide, "Modification")) {
                        int loc = Integer.parseInt(mod.getAttribute("location"));
                        deltas[loc] = (deltas[loc] == null ? "" : deltas[loc]) + String.format("%+.3f", Double.parseDouble(mod.getAttribute("monoisotopicMassDelta")));
                    }
                    StringBuilder seq = new StringBuilder(deltas[0] == null ? "" : deltas[0]);
                    for (int i = 0; i < bare.length(); i++) seq.append(bare.charAt(i)).append(deltas[i + 1] == null ? "" : deltas[i + 1]);
                    if (deltas[bare.length() + 1] != null) seq.append(deltas[bare.length() + 1]);

                    List<Element> refs = children(item, "PeptideEvidenceRef");
                    List<String> proteins = new ArrayList<>();
                    Element first = evidence.get(refs.get(0).getAttribute("peptideEvidence_ref"));
                    boolean decoy = true;
                    for (Element ref : refs) {
                        String accession = accessions.get(evidence.get(ref.getAttribute("peptideEvidence_ref")).getAttribute("dBSequence_ref"));
                        proteins.add(accession);
                        decoy &= accession.startsWith(BuildSA.DECOY_PREFIX);
                    }
                    if (decoy && !showDecoy) continue;
                    double precursor = Double.parseDouble(item.getAttribute("experimentalMassToCharge")), calc = Double.parseDouble(item.getAttribute("calculatedMassToCharge"));
                    String common = spectraFiles.get(result.getAttribute("spectraData_ref")) + "\t" + result.getAttribute("spectrumID") + "\t" + scan + "\t"
                            + params.get("AssumedDissociationMethod") + "\t" + item.getAttribute("experimentalMassToCharge") + "\t" + params.getOrDefault("IsotopeError", "0") + "\t"
                            + String.format("%.4f", (precursor - calc) / calc * 1e6) + "\t" + item.getAttribute("chargeState") + "\t";
                    String scores = "\t" + params.get("MS-GF:DeNovoScore") + "\t" + params.get("MS-GF:RawScore") + "\t" + params.get("MS-GF:SpecEValue") + "\t" + params.get("MS-GF:EValue")
                            + (showQ ? "\t" + params.get("MS-GF:QValue") + "\t" + params.get("MS-GF:PepQValue") : "") + "\n";
                    if (unroll) {
                        for (Element ref : refs) {
                            Element ev = evidence.get(ref.getAttribute("peptideEvidence_ref"));
                            w.write(common + ev.getAttribute("pre") + "." + seq + "." + ev.getAttribute("post") + "\t" + accessions.get(ev.getAttribute("dBSequence_ref")) + scores);
                        }
                    } else {
                        w.write(common + first.getAttribute("pre") + "." + seq + "." + first.getAttribute("post") + "\t" + String.join(";", proteins) + scores);
                    }
                }
            }
        }
        System.out.println("Converted " + opts.get("-i") + " to " + out);
    }

    static List<Element> elements(Element root, String name) {
        List<Element> list = new ArrayList<>();
        NodeList nodes = root.getElementsByTagNameNS("*", name);
        for (int i = 0; i < nodes.getLength(); i++) list.add((Element) nodes.item(i));
        return list;
    }

    static List<Element> children(Element parent, String name) {
        List<Element> list = new ArrayList<>();
        for (Node n = parent.getFirstChild(); n != null; n = n.getNextSibling())
            if (n instanceof Element && name.equals(n.getLocalName())) list.add((Element) n);
        return list;
    }
}
