"""Residue-resolved protection factors from peptide deuterium uptake (Bayesian sampling).

Holds the two calls made by HXApp.Core.Utility.BayesianHDXUtility: run_single samples
models of per-residue log10 protection factors against one state's uptake data and writes them
with their scores and noise levels; analyze_single summarises the sampled runs.
"""
import glob
import math
import os
import random

# Intrinsic exchange rate of an unprotected amide, per unit of labeling time.
_INTRINSIC_RATE = 10.0
_MAX_LOG_PF = 8.0


def _read_data(data_file):
    rows = []
    with open(data_file) as handle:
        next(handle)
        for line in handle:
            fields = line.strip().split(",")
            if len(fields) < 5:
                continue
            rows.append((fields[0], int(fields[1]), int(fields[2]), float(fields[3]), float(fields[4])))
    return rows


def _exchanging_residues(sequence, start, end):
    # Residues are numbered from 1, the end included; the first two residues of a peptide
    # back-exchange and prolines have no amide hydrogen.
    return [i for i in range(start + 2, end + 1) if sequence[i - 1] != "P"]


def _predict(log_pfs, residues, time):
    return sum(1.0 - math.exp(-_INTRINSIC_RATE / 10.0 ** log_pfs[i - 1] * time) for i in residues)


def _score(log_pfs, sigma, data):
    error = sum((_predict(log_pfs, residues, time) - uptake) ** 2 for residues, time, uptake in data)
    return error / (2.0 * sigma ** 2) + len(data) * math.log(sigma)


def run_single(protein_name, sequence, state_name, data_file, output_dir, num_steps):
    data = [(_exchanging_residues(sequence, start, end), time, uptake)
            for _, start, end, time, uptake in _read_data(data_file) if start > 0 and end <= len(sequence)]
    rng = random.Random()
    log_pfs = [rng.uniform(0.0, _MAX_LOG_PF) for _ in sequence]
    sigma = 1.0
    score = _score(log_pfs, sigma, data)
    path = os.path.join(output_dir, "models_scores_sigmas-%s.dat" % state_name)
    with open(path, "w") as out:
        for _ in range(int(num_steps)):
            residue = rng.randrange(len(sequence))
            old_value, old_sigma = log_pfs[residue], sigma
            log_pfs[residue] = min(_MAX_LOG_PF, max(0.0, old_value + rng.gauss(0.0, 0.5)))
            sigma = max(0.01, sigma * math.exp(rng.gauss(0.0, 0.1)))
            new_score = _score(log_pfs, sigma, data)
            if new_score <= score or rng.random() < math.exp(score - new_score):
                score = new_score
            else:
                log_pfs[residue], sigma = old_value, old_sigma
            out.write(" ".join(["%.6f" % score, "%.6f" % sigma] + ["%.4f" % v for v in log_pfs]) + "\n")


def analyze_single(location, state_name):
    models = []
    for path in glob.glob(os.path.join(location, "models_scores_sigmas-%s-r*.dat" % state_name)):
        with open(path) as handle:
            models.extend([float(v) for v in line.split()] for line in handle if line.strip())
    models.sort(key=lambda model: model[0])
    best = [model[2:] for model in models[:max(1, len(models) // 10)]]
    means = [sum(column) / len(column) for column in zip(*best)]
    stds = [math.sqrt(sum((v - m) ** 2 for v in column) / len(column)) for column, m in zip(zip(*best), means)]
    return [means, stds]
