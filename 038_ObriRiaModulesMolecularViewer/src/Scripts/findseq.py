# PyMOL commands used by the molecular viewer module:
#   findseq needle, haystack, selName        selects the residues of haystack whose one-letter
#                                            sequence (per object and chain) contains needle
#   findmanyseq needles, haystacks, sep, selName=...
#                                            the same for several needle/haystack pairs joined
#                                            by sep, all in one selection
from pymol import cmd

THREE_TO_ONE = {
    'ALA': 'A', 'ARG': 'R', 'ASN': 'N', 'ASP': 'D', 'CYS': 'C', 'GLN': 'Q', 'GLU': 'E',
    'GLY': 'G', 'HIS': 'H', 'ILE': 'I', 'LEU': 'L', 'LYS': 'K', 'MET': 'M', 'PHE': 'F',
    'PRO': 'P', 'SER': 'S', 'THR': 'T', 'TRP': 'W', 'TYR': 'Y', 'VAL': 'V', 'SEC': 'U',
    'PYL': 'O', 'MSE': 'M', 'HSD': 'H', 'HSE': 'H', 'HSP': 'H',
}


def _residue_macros(needle, haystack):
    residues = []
    cmd.iterate('(%s) and name CA' % haystack,
                'residues.append((model, segi, chain, resi, resn))',
                space={'residues': residues})
    chains = {}
    order = []
    for residue in residues:
        key = residue[:3]
        if key not in chains:
            chains[key] = []
            order.append(key)
        chains[key].append(residue)

    needle = needle.upper()
    macros = []
    for key in order:
        chain = chains[key]
        sequence = ''.join(THREE_TO_ONE.get(r[4].upper(), 'X') for r in chain)
        start = sequence.find(needle)
        while start >= 0:
            for model, segi, ch, resi, resn in chain[start:start + len(needle)]:
                macros.append('/%s/%s/%s/%s' % (model, segi, ch, resi))
            start = sequence.find(needle, start + 1)
    return macros


def findseq(needle, haystack='all', selName=None):
    selName = selName or 'sele'
    macros = _residue_macros(needle, haystack)
    cmd.select(selName, ' or '.join(macros) if macros else 'none')
    return selName


def findmanyseq(needles, haystacks, sep='_', selName=None):
    selName = selName or 'sele'
    needleList = needles.split(sep)
    haystackList = haystacks.split(sep)
    macros = []
    for needle, haystack in zip(needleList, haystackList):
        macros.extend(_residue_macros(needle, haystack))
    cmd.select(selName, ' or '.join(macros) if macros else 'none')
    return selName


cmd.extend('findseq', findseq)
cmd.extend('findmanyseq', findmanyseq)
