// Stand-in for the MS-GF+ database indexer (BuildSA): writes the target-decoy database
// "<db>.revCat.fasta" beside the database, which the search and the callers read.
package edu.ucsd.msjava.msdbsearch;

import java.io.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.util.*;

public class BuildSA {
    public static final String DECOY_PREFIX = "XXX_";

    public static void main(String[] args) throws IOException {
        Map<String, String> opts = parseArgs(args);
        String db = opts.get("-d");
        if (db == null) {
            System.err.println("Usage: BuildSA -d database.fasta [-tda 0|1|2]");
            System.exit(1);
        }
        int tda = Integer.parseInt(opts.getOrDefault("-tda", "2"));
        System.out.println("Creating the target-decoy database: " + db);
        if (tda != 0) {
            Path out = revCatPath(Paths.get(db));
            writeRevCat(readFasta(Paths.get(db)), out);
            System.out.println("Wrote " + out);
        }
        System.out.println("BuildSA finished");
    }

    public static Map<String, String> parseArgs(String[] args) {
        Map<String, String> opts = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i += 2) opts.put(args[i], args[i + 1]);
        return opts;
    }

    /** db.fasta -> db.revCat.fasta */
    public static Path revCatPath(Path db) {
        String name = db.getFileName().toString();
        int dot = name.lastIndexOf('.');
        String revCat = dot < 0 ? name + ".revCat.fasta" : name.substring(0, dot) + ".revCat" + name.substring(dot);
        return db.resolveSibling(revCat);
    }

    /** Entries in file order: header line (without '>') to sequence. */
    public static LinkedHashMap<String, String> readFasta(Path path) throws IOException {
        LinkedHashMap<String, String> entries = new LinkedHashMap<>();
        String header = null;
        StringBuilder seq = new StringBuilder();
        for (String line : Files.readAllLines(path, StandardCharsets.UTF_8)) {
            line = line.trim();
            if (line.startsWith(">")) {
                if (header != null) entries.put(header, seq.toString());
                header = line.substring(1).trim();
                seq.setLength(0);
            } else if (header != null) {
                seq.append(line.replace("*", "").toUpperCase(Locale.ROOT));
            }
        }
        if (header != null) entries.put(header, seq.toString());
        return entries;
    }

    /** Targets first, then each protein reversed with the decoy prefix on its header. */
    public static LinkedHashMap<String, String> withDecoys(LinkedHashMap<String, String> targets) {
        LinkedHashMap<String, String> all = new LinkedHashMap<>(targets);
        for (Map.Entry<String, String> e : targets.entrySet())
            all.put(DECOY_PREFIX + e.getKey(), new StringBuilder(e.getValue()).reverse().toString());
        return all;
    }

    static void writeRevCat(LinkedHashMap<String, String> targets, Path out) throws IOException {
        try (BufferedWriter w = Files.newBufferedWriter(out, StandardCharsets.UTF_8)) {
            for (Map.Entry<String, String> e : withDecoys(targets).entrySet()) {
                w.write(">" + e.getKey() + "\n");
                String s = e.getValue();
                for (int i = 0; i < s.length(); i += 60) w.write(s.substring(i, Math.min(s.length(), i + 60)) + "\n");
            }
        }
    }
}
