# PyMOL command used by the molecular viewer module:
#   draw_links selection1, selection2, color, object_name, radius
# draws a cylinder from every CA atom of selection1 to every CA atom of selection2 into one CGO
# object (named "link" unless given), e.g. between the two residues of a cross-link.
from pymol import cmd
from pymol.cgo import CYLINDER


def draw_links(selection1, selection2, color='blue', object_name='link', radius=0.5):
    r, g, b = cmd.get_color_tuple(color)
    radius = float(radius)
    atoms1 = cmd.get_model('(%s) and name CA' % selection1).atom
    atoms2 = cmd.get_model('(%s) and name CA' % selection2).atom
    cgo = []
    for a in atoms1:
        for c in atoms2:
            cgo.extend([CYLINDER] + list(a.coord) + list(c.coord) + [radius, r, g, b, r, g, b])
    cmd.delete(object_name)
    if cgo:
        cmd.load_cgo(cgo, object_name)
    return object_name


cmd.extend('draw_links', draw_links)
