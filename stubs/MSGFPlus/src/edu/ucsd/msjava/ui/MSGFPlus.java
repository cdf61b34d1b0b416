// Stand-in for the MS-GF+ search jar (run as `java -jar MSGFPlus.jar -s spectra -d db -o out.mzid ...`).
// It reads the spectra (mzML, mzXML or MGF), digests the FASTA (with reversed "XXX_" decoys when
// -tda 1), applies the -mod file, matches precursor masses within -t/-ti, scores b/y fragment
// matches, turns them into binomial spectral E-values, computes target-decoy q-values and writes
// mzIdentML 1.1 with the cvParams/userParams the caller reads.
package edu.ucsd.msjava.ui;

import edu.ucsd.msjava.msdbsearch.BuildSA;

import javax.xml.stream.*;
import java.io.*;
import java.nio.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.util.*;
import java.util.concurrent.*;
import java.util.zip.Inflater;

public class MSGFPlus {
    static final double PROTON = 1.00727646688, H2O = 18.0105646837, C13 = 1.003354838;
    static final Map<Character, Double> AA = new HashMap<>();
    static final Map<String, Double> ELEMENT = new HashMap<>();
    static {
        String[] r = {"G57.02146", "A71.03711", "S87.03203", "P97.05276", "V99.06841", "T101.04768", "C103.00919",
                "L113.08406", "I113.08406", "N114.04293", "D115.02694", "Q128.05858", "K128.09496", "E129.04259",
                "M131.04049", "H137.05891", "F147.06841", "R156.10111", "Y163.06333", "W186.07931"};
        for (String s : r) AA.put(s.charAt(0), Double.parseDouble(s.substring(1)));
        String[] e = {"C12.0", "H1.00782503207", "N14.0030740048", "O15.99491461956", "S31.97207100", "P30.97376163",
                "Br78.9183371", "Cl34.96885268", "Fe55.9349375", "Se79.9165213", "Na22.9897692809", "K38.96370668"};
        for (String x : e) ELEMENT.put(x.replaceAll("[0-9.]", ""), Double.parseDouble(x.replaceAll("[A-Za-z]", "")));
    }

    static class Spectrum { String id; int scan; double rtSeconds = Double.NaN; double precursorMz; int charge; String method = "CID"; double[] mz = new double[0], intensity = new double[0]; }
    static class Mod { double mass; String residues; boolean fixed; String position; }
    static class Evidence { String protein; char pre, post; Evidence(String p, char a, char b) { protein = p; pre = a; post = b; } }
    static class Form { String seq; double mass; double[] residueMass; List<double[]> mods = new ArrayList<>(); List<Evidence> evidence; String key; }
    static class Match { Spectrum spec; Form form; int charge, isotope, raw, deNovo, matchedMain; double specE, eValue, calcMz, q, pepQ, explained, nRatio, cRatio, total;
        double meanAll, sdAll, meanTop7, sdTop7, meanRelAll, sdRelAll, meanRelTop7, sdRelTop7;
        boolean isDecoy() { for (Evidence e : form.evidence) if (!e.protein.startsWith(BuildSA.DECOY_PREFIX)) return false; return true; } }

    Map<String, String> opts;
    double fragTolDa, fragTolPpm;

    public static void main(String[] args) throws Exception {
        Locale.setDefault(Locale.ROOT);
        Map<String, String> opts = BuildSA.parseArgs(args);
        if (opts.get("-s") == null || opts.get("-d") == null) {
            System.err.println("Usage: java -jar MSGFPlus.jar -s spectra -d database.fasta [-o out.mzid] [options]");
            System.exit(1);
        }
        new MSGFPlus(opts).run();
    }

    MSGFPlus(Map<String, String> opts) {
        this.opts = opts;
        boolean lowRes = intOpt("-inst", 0) == 0;
        fragTolDa = lowRes ? 0.5 : 0;
        fragTolPpm = lowRes ? 0 : 20;
    }

    int intOpt(String name, int def) { return opts.containsKey(name) ? Integer.parseInt(opts.get(name)) : def; }

    void run() throws Exception {
        Path specPath = Paths.get(opts.get("-s")), dbPath = Paths.get(opts.get("-d"));
        String out = opts.getOrDefault("-o", specPath.toString().replaceAll("\\.[^.\\\\/]*$", "") + ".mzid");
        List<Spectrum> spectra = readSpectra(specPath);
        System.out.println("Reading spectra finished (" + spectra.size() + " MS/MS spectra)");

        LinkedHashMap<String, String> proteins = BuildSA.readFasta(dbPath);
        if (intOpt("-tda", 0) == 1) proteins = BuildSA.withDecoys(proteins);
        List<Mod> mods = new ArrayList<>();
        int numMods = opts.containsKey("-mod") ? readMods(Paths.get(opts.get("-mod")), mods) : 2;
        if (!opts.containsKey("-mod")) { Mod cam = new Mod(); cam.mass = 57.021464; cam.residues = "C"; cam.fixed = true; cam.position = "any"; mods.add(cam); }
        List<Form> forms = digest(proteins, mods, numMods);
        forms.sort(Comparator.comparingDouble(f -> f.mass));
        double[] masses = new double[forms.size()];
        for (int i = 0; i < masses.length; i++) masses[i] = forms.get(i).mass;

        int threads = Math.max(1, intOpt("-thread", 1));
        ExecutorService pool = Executors.newFixedThreadPool(threads);
        List<Future<List<Match>>> parts = new ArrayList<>();
        for (int t = 0; t < threads; t++) {
            final List<Spectrum> chunk = spectra.subList(t * spectra.size() / threads, (t + 1) * spectra.size() / threads);
            parts.add(pool.submit(() -> search(chunk, forms, masses)));
        }
        List<Match> matches = new ArrayList<>();
        for (Future<List<Match>> f : parts) matches.addAll(f.get());
        pool.shutdown();

        assignQValues(matches);
        System.out.println("Writing results to " + out);
        writeMzid(Paths.get(out), specPath, dbPath, matches);
        System.out.println("MS-GF+ complete");
    }

    // ---------------------------------------------------------------- search

    List<Match> search(List<Spectrum> chunk, List<Form> forms, double[] masses) {
        String thread = Thread.currentThread().getName();
        System.out.println(thread + ": Preprocessing spectra finished");
        String[] tol = opts.getOrDefault("-t", "20ppm").trim().split("(?<=[0-9.])(?=[A-Za-z])");
        double tolValue = Double.parseDouble(tol[0]);
        boolean ppm = tol.length < 2 || tol[1].equalsIgnoreCase("ppm");
        String[] ti = opts.getOrDefault("-ti", "0,1").replace("\"", "").split(",");
        int minCharge = intOpt("-minCharge", 2), maxCharge = intOpt("-maxCharge", 3), keep = Math.max(1, intOpt("-n", 1));
        List<Match> result = new ArrayList<>();
        for (int s = 0; s < chunk.size(); s++) {
            Spectrum spec = chunk.get(s);
            List<Match> found = new ArrayList<>();
            int lo = spec.charge > 0 ? spec.charge : minCharge, hi = spec.charge > 0 ? spec.charge : maxCharge;
            for (int z = lo; z <= hi; z++) {
                double neutral = (spec.precursorMz - PROTON) * z;
                for (int iso = Integer.parseInt(ti[0].trim()); iso <= Integer.parseInt(ti[ti.length - 1].trim()); iso++) {
                    double target = neutral - iso * C13 - H2O, window = ppm ? target * tolValue * 1e-6 : tolValue;
                    int i = lowerBound(masses, target - window);
                    for (; i < masses.length && masses[i] <= target + window; i++) {
                        Match m = score(spec, forms.get(i), z);
                        if (m == null) continue;
                        m.isotope = iso;
                        found.add(m);
                    }
                }
            }
            for (Match m : found) m.eValue = m.specE * found.size();
            found.sort(Comparator.comparingDouble((Match m) -> m.specE).thenComparing(m -> -m.raw));
            result.addAll(found.subList(0, Math.min(keep, found.size())));
            if ((s + 1) % Math.max(1, chunk.size() / 4) == 0)
                System.out.println(String.format("%s: Database search progress... %.1f%% complete", thread, 100.0 * (s + 1) / chunk.size()));
        }
        System.out.println(thread + ": Database search finished");
        System.out.println(thread + ": Computing spectral E-values... 100.0% complete");
        System.out.println(thread + ": Computing spectral E-values finished");
        return result;
    }

    static int lowerBound(double[] a, double v) {
        int lo = 0, hi = a.length;
        while (lo < hi) { int mid = (lo + hi) >>> 1; if (a[mid] < v) lo = mid + 1; else hi = mid; }
        return lo;
    }

    /** b/y ions of fragment charges 1..max(1, z-1) matched against the peaks. */
    Match score(Spectrum spec, Form form, int z) {
        int n = spec.mz.length, len = form.seq.length();
        if (n == 0) return null;
        double[] sorted = spec.intensity.clone();
        Arrays.sort(sorted);
        double median = Math.max(sorted[n / 2], 1e-9), total = 0;
        for (double v : spec.intensity) total += v;
        double top7 = sorted[Math.max(0, n - 7)];
        int[] weight = new int[n];
        for (int i = 0; i < n; i++) weight[i] = 1 + (int) Math.floor(Math.log(1 + spec.intensity[i] / median) / Math.log(2));

        boolean[] used = new boolean[n];
        int theoretical = 0, matchedIons = 0, main = 0;
        double nCurrent = 0, cCurrent = 0;
        List<Double> errors = new ArrayList<>(), errorsTop7 = new ArrayList<>();
        double prefix = 0;
        for (int k = 0; k < len - 1; k++) {
            prefix += form.residueMass[k];
            double b = prefix, y = form.mass - prefix;
            for (int c = 1; c <= Math.max(1, z - 1); c++) {
                for (int ionType = 0; ionType < 2; ionType++) {
                    double mz = ((ionType == 0 ? b : y + H2O) + c * PROTON) / c;
                    theoretical++;
                    int p = nearestPeak(spec.mz, mz);
                    double tolDa = fragTolDa > 0 ? fragTolDa : mz * fragTolPpm * 1e-6;
                    if (p < 0 || Math.abs(spec.mz[p] - mz) > tolDa) continue;
                    matchedIons++;
                    if (c == 1) main++;
                    double err = (spec.mz[p] - mz) / mz * 1e6;
                    errors.add(err);
                    if (spec.intensity[p] >= top7) errorsTop7.add(err);
                    if (used[p]) continue;
                    used[p] = true;
                    if (ionType == 0) nCurrent += spec.intensity[p]; else cCurrent += spec.intensity[p];
                }
            }
        }
        if (matchedIons == 0) return null;
        Match m = new Match();
        m.spec = spec; m.form = form; m.charge = z;
        for (int i = 0; i < n; i++) if (used[i]) m.raw += weight[i];
        int[] w = weight.clone();
        Arrays.sort(w);
        for (int i = 0; i < Math.min(n, theoretical); i++) m.deNovo += w[n - 1 - i];
        double neutral = (spec.precursorMz - PROTON) * z;
        double p = Math.min(0.5, n * 2 * (fragTolDa > 0 ? fragTolDa : neutral / 2 * fragTolPpm * 1e-6) / Math.max(neutral, 1));
        m.specE = Math.max(binomialTail(theoretical, matchedIons, p), 1e-300);
        m.calcMz = (form.mass + H2O + z * PROTON) / z;
        m.matchedMain = main;
        m.total = total;
        m.explained = (nCurrent + cCurrent) / total;
        m.nRatio = nCurrent / total;
        m.cRatio = cCurrent / total;
        double[] all = meanSd(errors, false), allRel = meanSd(errors, true), t7 = meanSd(errorsTop7, false), t7Rel = meanSd(errorsTop7, true);
        m.meanAll = all[0]; m.sdAll = all[1]; m.meanRelAll = allRel[0]; m.sdRelAll = allRel[1];
        m.meanTop7 = t7[0]; m.sdTop7 = t7[1]; m.meanRelTop7 = t7Rel[0]; m.sdRelTop7 = t7Rel[1];
        return m;
    }

    /** Mean and standard deviation of absolute errors, or of errors relative to their mean. */
    static double[] meanSd(List<Double> values, boolean relative) {
        if (values.isEmpty()) return new double[]{0, 0};
        double mean = 0;
        for (double v : values) mean += v;
        mean /= values.size();
        double sum = 0, sq = 0;
        for (double v : values) { double x = relative ? v - mean : Math.abs(v); sum += x; sq += x * x; }
        double m = sum / values.size();
        return new double[]{m, Math.sqrt(Math.max(0, sq / values.size() - m * m))};
    }

    static int nearestPeak(double[] mz, double v) {
        int i = lowerBound(mz, v);
        if (i == mz.length) return mz.length - 1;
        if (i > 0 && v - mz[i - 1] < mz[i] - v) return i - 1;
        return i;
    }

    /** P(X >= k) for X ~ Binomial(n, p). */
    static double binomialTail(int n, int k, double p) {
        double sum = 0, logP = Math.log(p), logQ = Math.log1p(-p);
        for (int x = k; x <= n; x++) sum += Math.exp(logChoose(n, x) + x * logP + (n - x) * logQ);
        return Math.min(1, sum);
    }

    static double logChoose(int n, int k) {
        double r = 0;
        for (int i = 1; i <= k; i++) r += Math.log(n - k + i) - Math.log(i);
        return r;
    }

    /** Target-decoy q-values over the PSMs and over the best PSM of each peptide. */
    static void assignQValues(List<Match> matches) {
        List<Match> bySpecE = new ArrayList<>(matches);
        bySpecE.sort(Comparator.comparingDouble(m -> m.specE));
        double[] q = qValues(bySpecE);
        for (int i = 0; i < q.length; i++) bySpecE.get(i).q = q[i];
        Map<String, Match> bestPerPeptide = new LinkedHashMap<>();
        for (Match m : bySpecE) bestPerPeptide.putIfAbsent(m.form.seq, m);
        List<Match> peptides = new ArrayList<>(bestPerPeptide.values());
        double[] pq = qValues(peptides);
        Map<String, Double> pepQ = new HashMap<>();
        for (int i = 0; i < pq.length; i++) pepQ.put(peptides.get(i).form.seq, pq[i]);
        for (Match m : matches) m.pepQ = pepQ.get(m.form.seq);
    }

    static double[] qValues(List<Match> sorted) {
        double[] q = new double[sorted.size()];
        int targets = 0, decoys = 0;
        for (int i = 0; i < q.length; i++) {
            if (sorted.get(i).isDecoy()) decoys++; else targets++;
            q[i] = Math.min(1, decoys / (double) Math.max(1, targets));
        }
        for (int i = q.length - 2; i >= 0; i--) q[i] = Math.min(q[i], q[i + 1]);
        return q;
    }

    // ---------------------------------------------------------------- database and modifications

    /** The MS-GF+ mod file: "NumMods=N" and lines "mass or composition,residues,fix|opt,position,name". */
    static int readMods(Path path, List<Mod> mods) throws IOException {
        int numMods = 2;
        for (String raw : Files.readAllLines(path, StandardCharsets.UTF_8)) {
            String line = raw.replaceAll("#.*", "").trim();
            if (line.isEmpty()) continue;
            if (line.startsWith("NumMods=")) { numMods = Integer.parseInt(line.substring(8).trim()); continue; }
            String[] f = line.split(",");
            if (f.length < 4) continue;
            Mod m = new Mod();
            m.mass = f[0].trim().matches("[-+0-9.]+") ? Double.parseDouble(f[0].trim()) : compositionMass(f[0].trim());
            m.residues = f[1].trim();
            m.fixed = f[2].trim().equalsIgnoreCase("fix");
            m.position = f[3].trim().toLowerCase(Locale.ROOT);
            mods.add(m);
        }
        return numMods;
    }

    static double compositionMass(String formula) {
        java.util.regex.Matcher m = java.util.regex.Pattern.compile("([A-Z][a-z]?)(-?\\d*)").matcher(formula);
        double mass = 0;
        while (m.find()) {
            if (!ELEMENT.containsKey(m.group(1))) throw new IllegalArgumentException("Unknown element in modification: " + formula);
            mass += ELEMENT.get(m.group(1)) * (m.group(2).isEmpty() ? 1 : Integer.parseInt(m.group(2)));
        }
        return mass;
    }

    static boolean applies(Mod m, char residue, int index, int len) {
        if (!m.residues.equals("*") && m.residues.indexOf(residue) < 0) return false;
        if (m.position.contains("n-term")) return index == 0;
        if (m.position.contains("c-term")) return index == len - 1;
        return true;
    }

    /** Location as mzIdentML counts it: 0 for the N-terminus, 1..len for residues, len+1 for the C-terminus. */
    static int location(Mod m, int index, int len) {
        if (m.position.contains("n-term")) return 0;
        if (m.position.contains("c-term")) return len + 1;
        return index + 1;
    }

    boolean cleaves(char before, char after) {
        switch (intOpt("-e", 1)) {
            case 0: return true;
            case 1: return before == 'K' || before == 'R';
            case 2: return "FYWL".indexOf(before) >= 0;
            case 3: return before == 'K';
            case 4: return after == 'K';
            case 5: return before == 'E';
            case 6: return before == 'R';
            case 7: return after == 'D';
            case 8: return "TASV".indexOf(before) >= 0;
            default: return false;
        }
    }

    List<Form> digest(Map<String, String> proteins, List<Mod> mods, int numMods) {
        int minLen = intOpt("-minLength", 6), maxLen = intOpt("-maxLength", 40), ntt = intOpt("-ntt", 2);
        Map<String, List<Evidence>> peptides = new LinkedHashMap<>();
        for (Map.Entry<String, String> e : proteins.entrySet()) {
            String accession = e.getKey().split("\\s+")[0], seq = e.getValue();
            for (int i = 0; i < seq.length(); i++) {
                for (int j = i + minLen; j <= Math.min(seq.length(), i + maxLen); j++) {
                    int termini = (i == 0 || cleaves(seq.charAt(i - 1), seq.charAt(i)) ? 1 : 0)
                            + (j == seq.length() || cleaves(seq.charAt(j - 1), seq.charAt(j)) ? 1 : 0);
                    if (termini < ntt) continue;
                    String pep = seq.substring(i, j);
                    if (!pep.chars().allMatch(c -> AA.containsKey((char) c))) continue;
                    peptides.computeIfAbsent(pep, k -> new ArrayList<>()).add(new Evidence(accession,
                            i == 0 ? '-' : seq.charAt(i - 1), j == seq.length() ? '-' : seq.charAt(j)));
                }
            }
        }
        List<Form> forms = new ArrayList<>();
        for (Map.Entry<String, List<Evidence>> e : peptides.entrySet()) {
            String seq = e.getKey();
            Form base = new Form();
            base.seq = seq;
            base.evidence = e.getValue();
            base.residueMass = new double[seq.length()];
            for (int k = 0; k < seq.length(); k++) {
                base.residueMass[k] = AA.get(seq.charAt(k));
                for (Mod m : mods) if (m.fixed && applies(m, seq.charAt(k), k, seq.length())) {
                    base.residueMass[k] += m.mass;
                    base.mods.add(new double[]{location(m, k, seq.length()), m.mass});
                }
            }
            List<int[]> sites = new ArrayList<>();
            for (int k = 0; k < seq.length(); k++)
                for (int mi = 0; mi < mods.size(); mi++)
                    if (!mods.get(mi).fixed && applies(mods.get(mi), seq.charAt(k), k, seq.length())) sites.add(new int[]{k, mi});
            addForms(base, sites, 0, numMods, new boolean[seq.length()], mods, forms);
        }
        return forms;
    }

    /** The base form plus every choice of up to numMods variable modifications, one per residue. */
    static void addForms(Form form, List<int[]> sites, int from, int left, boolean[] taken, List<Mod> mods, List<Form> out) {
        form.mass = 0;
        for (double r : form.residueMass) form.mass += r;
        StringBuilder key = new StringBuilder(form.seq);
        for (double[] m : form.mods) key.append(String.format("|%d:%.4f", (int) m[0], m[1]));
        form.key = key.toString();
        out.add(form);
        if (left == 0 || out.size() > 2_000_000) return;
        for (int s = from; s < sites.size(); s++) {
            int k = sites.get(s)[0];
            if (taken[k]) continue;
            Mod m = mods.get(sites.get(s)[1]);
            Form f = new Form();
            f.seq = form.seq; f.evidence = form.evidence;
            f.residueMass = form.residueMass.clone();
            f.residueMass[k] += m.mass;
            f.mods = new ArrayList<>(form.mods);
            f.mods.add(new double[]{location(m, k, form.seq.length()), m.mass});
            taken[k] = true;
            addForms(f, sites, s + 1, left - 1, taken, mods, out);
            taken[k] = false;
        }
    }

    // ---------------------------------------------------------------- spectra

    static List<Spectrum> readSpectra(Path path) throws Exception {
        String name = path.getFileName().toString().toLowerCase(Locale.ROOT);
        if (name.endsWith(".mgf")) return readMgf(path);
        List<Spectrum> result = new ArrayList<>();
        XMLInputFactory factory = XMLInputFactory.newInstance();
        factory.setProperty(XMLInputFactory.SUPPORT_DTD, false);
        try (InputStream in = Files.newInputStream(path)) {
            XMLStreamReader r = factory.createXMLStreamReader(in);
            if (name.endsWith(".mzxml")) readMzXml(r, result); else readMzMl(r, result);
        }
        return result;
    }

    static void readMzMl(XMLStreamReader r, List<Spectrum> out) throws Exception {
        Spectrum spec = null;
        int msLevel = 0, index = 0;
        boolean inPrecursor = false, inArray = false, mzArray = false, doubles = false, zlib = false;
        StringBuilder text = null;
        while (r.hasNext()) {
            int ev = r.next();
            if (ev == XMLStreamConstants.START_ELEMENT) {
                String el = r.getLocalName();
                if (el.equals("spectrum")) {
                    spec = new Spectrum(); msLevel = 0; index++;
                    spec.id = r.getAttributeValue(null, "id");
                    java.util.regex.Matcher m = java.util.regex.Pattern.compile("scan=(\\d+)").matcher(spec.id == null ? "" : spec.id);
                    spec.scan = m.find() ? Integer.parseInt(m.group(1)) : index;
                } else if (spec == null) {
                    continue;
                } else if (el.equals("precursor")) inPrecursor = true;
                else if (el.equals("binaryDataArray")) { inArray = true; mzArray = false; doubles = false; zlib = false; }
                else if (el.equals("binary")) text = new StringBuilder();
                else if (el.equals("cvParam")) {
                    String acc = r.getAttributeValue(null, "accession"), value = r.getAttributeValue(null, "value");
                    if (inArray) {
                        if ("MS:1000514".equals(acc)) mzArray = true;
                        else if ("MS:1000523".equals(acc)) doubles = true;
                        else if ("MS:1000574".equals(acc)) zlib = true;
                    } else if (inPrecursor) {
                        if ("MS:1000744".equals(acc)) spec.precursorMz = Double.parseDouble(value);
                        else if ("MS:1000041".equals(acc)) spec.charge = Integer.parseInt(value);
                        else if ("MS:1000133".equals(acc)) spec.method = "CID";
                        else if ("MS:1000422".equals(acc)) spec.method = "HCD";
                        else if ("MS:1000598".equals(acc)) spec.method = "ETD";
                    } else if ("MS:1000511".equals(acc)) msLevel = Integer.parseInt(value);
                    else if ("MS:1000016".equals(acc)) {
                        String unit = r.getAttributeValue(null, "unitName");
                        spec.rtSeconds = Double.parseDouble(value) * ("minute".equals(unit) ? 60 : 1);
                    }
                }
            } else if (ev == XMLStreamConstants.CHARACTERS && text != null) {
                text.append(r.getText());
            } else if (ev == XMLStreamConstants.END_ELEMENT && spec != null) {
                String el = r.getLocalName();
                if (el.equals("precursor")) inPrecursor = false;
                else if (el.equals("binary")) {
                    double[] values = decode(text.toString(), doubles, zlib, ByteOrder.LITTLE_ENDIAN);
                    if (mzArray) spec.mz = values; else spec.intensity = values;
                    text = null;
                } else if (el.equals("binaryDataArray")) inArray = false;
                else if (el.equals("spectrum")) {
                    if (msLevel == 2 && spec.precursorMz > 0) out.add(spec);
                    spec = null;
                }
            }
        }
    }

    static void readMzXml(XMLStreamReader r, List<Spectrum> out) throws Exception {
        Deque<Spectrum> open = new ArrayDeque<>();
        Deque<Integer> levels = new ArrayDeque<>();
        StringBuilder text = null;
        String precision = "32", compression = "none";
        boolean precursor = false;
        while (r.hasNext()) {
            int ev = r.next();
            if (ev == XMLStreamConstants.START_ELEMENT) {
                String el = r.getLocalName();
                if (el.equals("scan")) {
                    Spectrum s = new Spectrum();
                    s.scan = Integer.parseInt(r.getAttributeValue(null, "num"));
                    s.id = "scan=" + s.scan;
                    String rt = r.getAttributeValue(null, "retentionTime");
                    if (rt != null) s.rtSeconds = Double.parseDouble(rt.replaceAll("[^0-9.eE+-]", ""));
                    open.push(s);
                    levels.push(Integer.parseInt(r.getAttributeValue(null, "msLevel")));
                } else if (el.equals("precursorMz") && !open.isEmpty()) {
                    String z = r.getAttributeValue(null, "precursorCharge"), method = r.getAttributeValue(null, "activationMethod");
                    if (z != null) open.peek().charge = Integer.parseInt(z);
                    if (method != null) open.peek().method = method;
                    precursor = true;
                    text = new StringBuilder();
                } else if (el.equals("peaks")) {
                    precision = Optional.ofNullable(r.getAttributeValue(null, "precision")).orElse("32");
                    compression = Optional.ofNullable(r.getAttributeValue(null, "compressionType")).orElse("none");
                    text = new StringBuilder();
                }
            } else if (ev == XMLStreamConstants.CHARACTERS && text != null) {
                text.append(r.getText());
            } else if (ev == XMLStreamConstants.END_ELEMENT) {
                String el = r.getLocalName();
                if (el.equals("precursorMz") && precursor) {
                    open.peek().precursorMz = Double.parseDouble(text.toString().trim());
                    precursor = false;
                    text = null;
                } else if (el.equals("peaks") && text != null) {
                    double[] pairs = decode(text.toString(), precision.equals("64"), compression.equals("zlib"), ByteOrder.BIG_ENDIAN);
                    Spectrum s = open.peek();
                    s.mz = new double[pairs.length / 2];
                    s.intensity = new double[pairs.length / 2];
                    for (int i = 0; i < s.mz.length; i++) { s.mz[i] = pairs[2 * i]; s.intensity[i] = pairs[2 * i + 1]; }
                    text = null;
                } else if (el.equals("scan")) {
                    Spectrum s = open.pop();
                    if (levels.pop() == 2 && s.precursorMz > 0) out.add(s);
                }
            }
        }
    }

    static List<Spectrum> readMgf(Path path) throws IOException {
        List<Spectrum> out = new ArrayList<>();
        Spectrum s = null;
        List<double[]> peaks = new ArrayList<>();
        int index = 0;
        for (String raw : Files.readAllLines(path, StandardCharsets.UTF_8)) {
            String line = raw.trim();
            if (line.equals("BEGIN IONS")) { s = new Spectrum(); s.scan = ++index; s.id = "index=" + (index - 1); peaks.clear(); }
            else if (s == null || line.isEmpty()) continue;
            else if (line.equals("END IONS")) {
                s.mz = peaks.stream().mapToDouble(p -> p[0]).toArray();
                s.intensity = peaks.stream().mapToDouble(p -> p[1]).toArray();
                if (s.precursorMz > 0) out.add(s);
                s = null;
            } else if (line.startsWith("PEPMASS=")) s.precursorMz = Double.parseDouble(line.substring(8).split("\\s+")[0]);
            else if (line.startsWith("CHARGE=")) s.charge = Integer.parseInt(line.substring(7).replaceAll("[^0-9]", ""));
            else if (line.startsWith("SCANS=")) s.scan = Integer.parseInt(line.substring(6).split("[-,]")[0].trim());
            else if (line.startsWith("RTINSECONDS=")) s.rtSeconds = Double.parseDouble(line.substring(12));
            else if (Character.isDigit(line.charAt(0))) {
                String[] f = line.split("\\s+");
                peaks.add(new double[]{Double.parseDouble(f[0]), f.length > 1 ? Double.parseDouble(f[1]) : 1});
            }
        }
        return out;
    }

    static double[] decode(String base64, boolean doubles, boolean zlib, ByteOrder order) throws Exception {
        byte[] bytes = Base64.getMimeDecoder().decode(base64.trim());
        if (zlib) {
            Inflater inflater = new Inflater();
            inflater.setInput(bytes);
            ByteArrayOutputStream buffer = new ByteArrayOutputStream();
            byte[] chunk = new byte[8192];
            while (!inflater.finished()) {
                int n = inflater.inflate(chunk);
                if (n == 0 && (inflater.needsInput() || inflater.needsDictionary())) break;
                buffer.write(chunk, 0, n);
            }
            bytes = buffer.toByteArray();
        }
        ByteBuffer b = ByteBuffer.wrap(bytes).order(order);
        double[] values = new double[bytes.length / (doubles ? 8 : 4)];
        for (int i = 0; i < values.length; i++) values[i] = doubles ? b.getDouble() : b.getFloat();
        return values;
    }

    // ---------------------------------------------------------------- mzIdentML

    static String esc(String s) {
        return s.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;").replace("\"", "&quot;");
    }

    void writeMzid(Path out, Path specPath, Path dbPath, List<Match> matches) throws IOException {
        Map<String, String> dbIds = new LinkedHashMap<>(), pepIds = new LinkedHashMap<>();
        Map<Form, List<String>> evidenceIds = new HashMap<>();
        StringBuilder dbs = new StringBuilder(), peps = new StringBuilder(), evs = new StringBuilder();
        for (Match m : matches) {
            if (pepIds.containsKey(m.form.key)) continue;
            String pepId = "Pep" + (pepIds.size() + 1);
            pepIds.put(m.form.key, pepId);
            peps.append("    <Peptide id=\"").append(pepId).append("\">\n      <PeptideSequence>").append(m.form.seq).append("</PeptideSequence>\n");
            for (double[] mod : m.form.mods)
                peps.append(String.format("      <Modification location=\"%d\" monoisotopicMassDelta=\"%.6f\"/>\n", (int) mod[0], mod[1]));
            peps.append("    </Peptide>\n");
            List<String> ids = new ArrayList<>();
            for (Evidence e : m.form.evidence) {
                String dbId = dbIds.computeIfAbsent(e.protein, p -> "DBSeq" + (dbIds.size() + 1));
                String evId = "PepEv_" + pepId + "_" + (ids.size() + 1);
                ids.add(evId);
                evs.append(String.format("    <PeptideEvidence id=\"%s\" peptide_ref=\"%s\" dBSequence_ref=\"%s\" pre=\"%c\" post=\"%c\" isDecoy=\"%b\"/>\n",
                        evId, pepId, dbId, e.pre, e.post, e.protein.startsWith(BuildSA.DECOY_PREFIX)));
            }
            evidenceIds.put(m.form, ids);
        }
        for (Map.Entry<String, String> e : dbIds.entrySet())
            dbs.append("    <DBSequence id=\"").append(e.getValue()).append("\" accession=\"").append(esc(e.getKey())).append("\" searchDatabase_ref=\"SearchDB_1\"/>\n");

        Map<Spectrum, List<Match>> bySpectrum = new LinkedHashMap<>();
        for (Match m : matches) bySpectrum.computeIfAbsent(m.spec, k -> new ArrayList<>()).add(m);
        boolean features = intOpt("-addFeatures", 0) == 1;
        StringBuilder results = new StringBuilder();
        int r = 0;
        for (Map.Entry<Spectrum, List<Match>> e : bySpectrum.entrySet()) {
            Spectrum s = e.getKey();
            r++;
            results.append(String.format("        <SpectrumIdentificationResult id=\"SIR_%d\" spectrumID=\"%s\" spectraData_ref=\"SID_1\">\n", r, esc(s.id)));
            int rank = 0;
            for (Match m : e.getValue()) {
                rank++;
                results.append(String.format("          <SpectrumIdentificationItem id=\"SII_%d_%d\" chargeState=\"%d\" experimentalMassToCharge=\"%.6f\" calculatedMassToCharge=\"%.6f\" peptide_ref=\"%s\" rank=\"%d\" passThreshold=\"true\">\n",
                        r, rank, m.charge, s.precursorMz, m.calcMz, pepIds.get(m.form.key), rank));
                for (String ev : evidenceIds.get(m.form)) results.append("            <PeptideEvidenceRef peptideEvidence_ref=\"").append(ev).append("\"/>\n");
                cv(results, "MS:1002049", "MS-GF:RawScore", Integer.toString(m.raw));
                cv(results, "MS:1002050", "MS-GF:DeNovoScore", Integer.toString(m.deNovo));
                cv(results, "MS:1002052", "MS-GF:SpecEValue", String.format("%.6e", m.specE));
                cv(results, "MS:1002053", "MS-GF:EValue", String.format("%.6e", m.eValue));
                cv(results, "MS:1002054", "MS-GF:QValue", String.format("%.6f", m.q));
                cv(results, "MS:1002055", "MS-GF:PepQValue", String.format("%.6f", m.pepQ));
                user(results, "IsotopeError", Integer.toString(m.isotope));
                user(results, "AssumedDissociationMethod", s.method);
                if (features) {
                    user(results, "ExplainedIonCurrentRatio", String.format("%.6f", m.explained));
                    user(results, "NTermIonCurrentRatio", String.format("%.6f", m.nRatio));
                    user(results, "CTermIonCurrentRatio", String.format("%.6f", m.cRatio));
                    user(results, "MS2IonCurrent", String.format("%.4f", m.total));
                    user(results, "NumMatchedMainIons", Integer.toString(m.matchedMain));
                    user(results, "MeanErrorAll", String.format("%.6f", m.meanAll));
                    user(results, "StdevErrorAll", String.format("%.6f", m.sdAll));
                    user(results, "MeanErrorTop7", String.format("%.6f", m.meanTop7));
                    user(results, "StdevErrorTop7", String.format("%.6f", m.sdTop7));
                    user(results, "MeanRelErrorAll", String.format("%.6f", m.meanRelAll));
                    user(results, "StdevRelErrorAll", String.format("%.6f", m.sdRelAll));
                    user(results, "MeanRelErrorTop7", String.format("%.6f", m.meanRelTop7));
                    user(results, "StdevRelErrorTop7", String.format("%.6f", m.sdRelTop7));
                }
                results.append("          </SpectrumIdentificationItem>\n");
            }
            results.append(String.format("          <cvParam cvRef=\"PSI-MS\" accession=\"MS:1001115\" name=\"scan number(s)\" value=\"%d\"/>\n", s.scan));
            if (!Double.isNaN(s.rtSeconds))
                results.append(String.format("          <cvParam cvRef=\"PSI-MS\" accession=\"MS:1000016\" name=\"scan start time\" value=\"%.4f\" unitCvRef=\"UO\" unitAccession=\"UO:0000010\" unitName=\"second\"/>\n", s.rtSeconds));
            results.append("        </SpectrumIdentificationResult>\n");
        }

        try (Writer w = Files.newBufferedWriter(out, StandardCharsets.UTF_8)) {
            w.write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            w.write("<MzIdentML id=\"MS-GF+\" version=\"1.1.0\" xmlns=\"http://psidev.info/psi/pi/mzIdentML/1.1\">\n");
            w.write("  <cvList>\n    <cv id=\"PSI-MS\" fullName=\"PSI-MS\" uri=\"https://raw.githubusercontent.com/HUPO-PSI/psi-ms-CV/master/psi-ms.obo\"/>\n    <cv id=\"UO\" fullName=\"UNIT-ONTOLOGY\" uri=\"http://purl.obolibrary.org/obo/uo.obo\"/>\n  </cvList>\n");
            w.write("  <SequenceCollection>\n" + dbs + peps + evs + "  </SequenceCollection>\n");
            w.write("  <DataCollection>\n    <Inputs>\n");
            w.write("      <SearchDatabase id=\"SearchDB_1\" location=\"" + esc(dbPath.toAbsolutePath().toString()) + "\"/>\n");
            w.write("      <SpectraData id=\"SID_1\" name=\"" + esc(specPath.getFileName().toString()) + "\" location=\"" + esc(specPath.toAbsolutePath().toString()) + "\"/>\n");
            w.write("    </Inputs>\n    <AnalysisData>\n      <SpectrumIdentificationList id=\"SI_LIST_1\">\n");
            w.write(results.toString());
            w.write("      </SpectrumIdentificationList>\n    </AnalysisData>\n  </DataCollection>\n</MzIdentML>\n");
        }
    }

    static void cv(StringBuilder b, String accession, String name, String value) {
        b.append("            <cvParam cvRef=\"PSI-MS\" accession=\"").append(accession).append("\" name=\"").append(name).append("\" value=\"").append(value).append("\"/>\n");
    }

    static void user(StringBuilder b, String name, String value) {
        b.append("            <userParam name=\"").append(name).append("\" value=\"").append(esc(value)).append("\"/>\n");
    }
}
