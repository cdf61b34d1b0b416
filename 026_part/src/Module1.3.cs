/*
 * Low-level helpers that work on native objects through raw pointers and fixed byte offsets. Many
 * methods read a 32-bit address from an object's first word and, when it is non-zero, hand the
 * address four bytes further on to klv. Other methods chain accessor calls for tree and list
 * containers, or do a lower-bound walk over a node tree. A group builds 256-bit character sets:
 * kzz sets single bits, lag inverts all of them, and kzi fills a set from class masks recorded
 * earlier by kyd. The remaining methods read fields at fixed offsets for UIMF types, pad text to a
 * width, and recover or free a GCHandle-held DataReader, where lfj must come last for a slot.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1 {
    /// <summary>
    /// The first word is read as an address. Zero means nothing is held, so klv is skipped;
    /// otherwise klv gets that address plus 4, a position four bytes into the referenced object.
    /// </summary>
    internal static unsafe void kpe(boost.asq* a) {
        uint num = *(uint*)a;
        if (num != 0U) {
            klv(num + 4U);
        }
    }

    /// <summary>
    /// Same null-guarded klv call as kpe, for a boost.ast.
    /// </summary>
    internal static unsafe void kpf(boost.ast* a) {
        uint num = *(uint*)a;
        if (num != 0U) {
            klv(num + 4U);
        }
    }

    /// <summary>
    /// Three calls run in a fixed order: kid on the member at offset 8, then khg and kml on the
    /// whole object under two different views.
    /// </summary>
    internal static unsafe void kph(boost.iterators.aqi* a) {
        kid((std.aqv*)((byte*)a + 8));
        khg((boost.xpressive.detail.aqd*)a);
        kml(a);
    }

    /// <summary>
    /// Runs jcr on the object viewed as std.ek, then returns the same address retyped, so the
    /// caller gets back its own pointer.
    /// </summary>
    internal static unsafe boost.iterators.aek* kpi(boost.iterators.detail.afr* a) {
        jcr((std.ek*)a);
        return (boost.iterators.aek*)a;
    }

    /// <summary>
    /// Forwards to ksd with the same address reinterpreted.
    /// </summary>
    internal static unsafe sbyte kpj(boost.iterators.detail.afr* a) {
        return ksd((boost.iterators.aek*)a);
    }

    internal static unsafe std.dn* kpk(std.akp* a) {
        return ojh((std.ali*)a);
    }

    /// <summary>
    /// The end node is fetched before the search. krz's lower-bound result is stored as a 32-bit
    /// pointer in b's first word, and ihx then ties b to that end node. Returns b so the caller can
    /// use it directly.
    /// </summary>
    internal static unsafe std.ala* kpl(std.ajy* a, std.ala* b, std.co* _Keyval) {
        std.aky* endNode = oai(nyw(nyv((std.ali*)a)));
        *(int*)b = (int)krz(a, _Keyval);
        ihx((std._Iterator_base0*)b, endNode);
        return b;
    }

    /// <summary>
    /// Gets a proxy object through pko and then oco, and hands _Pnode to kep with it.
    /// </summary>
    internal static unsafe void kpm(std.anq* a, std.ano* _Pnode) {
        kep(oco(pko((std.aoa*)a)), _Pnode);
    }

    /// <summary>
    /// Uses the same proxy as kpm. odq first processes the node's payload at offset 16 (through
    /// oab), and kep then receives the node itself, so the payload is handled before the node.
    /// </summary>
    internal static unsafe void kpo(std.ajc* a, std.ano* _Newnode) {
        std.apa* proxy = oco(pko((std.aoa*)a));
        odq(proxy, oab((std.aka*)((byte*)_Newnode + 16)));
        kep(proxy, _Newnode);
    }

    internal static unsafe std.arb* kpp(std.aqn* a) {
        return ojl((std.aqt*)a);
    }

    /// <summary>
    /// Empty overload for the _Not_a_node_tag case. Overload resolution on the second argument
    /// decides between this and kpq(aqg*, aql*) below, which does the work.
    /// </summary>
    internal static unsafe void kpq(std.aqg* a, std._Not_a_node_tag A_0) {
    }

    /// <summary>
    /// Empty overload for the _Not_a_node_tag case, paired in the same way with kpr(agy*, aop*)
    /// below.
    /// </summary>
    internal static unsafe void kpr(std.agy* a, std._Not_a_node_tag A_0) {
    }

    /// <summary>
    /// Exchanges the contents of two aof objects field by field. kii handles the leading part, and
    /// the ints at 28, 32 and 36 are swapped through temporaries. ojk then takes the part at 40,
    /// and obc the words at 52 and 56.
    /// </summary>
    internal static unsafe void kps(boost.xpressive.detail.aof* a, boost.xpressive.detail.aof* that) {
        kii((std.agy*)a, (std.agy*)that);
        int num1 = *(int*)((byte*)a + 28);
        *(int*)((byte*)a + 28) = *(int*)((byte*)that + 28);
        *(int*)((byte*)that + 28) = num1;
        int num2 = *(int*)((byte*)a + 32);
        *(int*)((byte*)a + 32) = *(int*)((byte*)that + 32);
        *(int*)((byte*)that + 32) = num2;
        int num3 = *(int*)((byte*)a + 36);
        *(int*)((byte*)a + 36) = *(int*)((byte*)that + 36);
        *(int*)((byte*)that + 36) = num3;
        ojk((std.akf*)((byte*)a + 40), (std.akf*)((byte*)that + 40));
        obc((uint*)((byte*)a + 52), (uint*)((byte*)that + 52));
        obc((uint*)((byte*)a + 56), (uint*)((byte*)that + 56));
    }

    /// <summary>
    /// Same proxy-and-node shape as kpm, using pkd, nyx and jzf.
    /// </summary>
    internal static unsafe void kpt(std.akk* a, std.akh* _Pnode) {
        jzf(nyx(pkd((std.aks*)a)), _Pnode);
    }

    /// <summary>
    /// Payload at offset 16 goes to oaj before jzf receives the node, as in kpo.
    /// </summary>
    internal static unsafe void kpv(std.aji* a, std.akh* _Newnode) {
        std.alc* proxy = nyx(pkd((std.aks*)a));
        oaj(proxy, oaa((std.ajh*)((byte*)_Newnode + 16)));
        jzf(proxy, _Newnode);
    }

    /// <summary>
    /// Same proxy-and-node shape as kpm, using nyo, nyy and jzg.
    /// </summary>
    internal static unsafe void kpw(std.akn* a, std.akw* _Pnode) {
        jzg(nyy(nyo((std.ald*)a)), _Pnode);
    }

    /// <summary>
    /// Payload at offset 16 is passed through nzz to oak before jzg takes the node.
    /// </summary>
    internal static unsafe void kpy(std.ajj* a, std.akw* _Newnode) {
        std.alf* proxy = nyy(nyo((std.ald*)a));
        oak(proxy, nzz((std.akm*)((byte*)_Newnode + 16)));
        jzg(proxy, _Newnode);
    }

    /// <summary>
    /// A zero mask at offset 530 returns false at once. Otherwise the character, taken as an
    /// unsigned byte (so -1 becomes 255), indexes a table of 16-bit entries that starts at offset
    /// 0. For example 'A' (65) reads bytes 130–131, and the result is true if that entry shares any
    /// bit with the mask.
    /// </summary>
    internal static unsafe bool kpz(boost.xpressive.ajv* a, sbyte ch) {
        return *(ushort*)((byte*)a + 530) != 0 && (*(ushort*)((byte)ch * 2 + (byte*)a) & *(ushort*)((byte*)a + 530)) != 0;
    }

    /// <summary>
    /// Same class test as kpz, but the mask comes from offset 528.
    /// </summary>
    internal static unsafe bool kqa(boost.xpressive.ajv* a, sbyte ch) {
        return *(ushort*)((byte*)a + 528) != 0 && (*(ushort*)((byte)ch * 2 + (byte*)a) & *(ushort*)((byte*)a + 528)) != 0;
    }

    /// <summary>
    /// Same proxy-and-node shape as kpm, using pin, pio and hom.
    /// </summary>
    internal static unsafe void kqb(std.xs* a, std.ec* _Pnode) {
        hom(pio(pin((std.dz*)a)), _Pnode);
    }

    /// <summary>
    /// mai receives the node's payload at offset 16 before hom receives the node.
    /// </summary>
    internal static unsafe void kqd(std.xf* a, std.ec* _Newnode) {
        std.dl* proxy = pio(pin((std.dz*)a));
        mai(proxy, mah((std.ep*)((byte*)_Newnode + 16)));
        hom(proxy, _Newnode);
    }

    /// <summary>
    /// okm initializes the base with the zero-then-variadic tag, and kqn runs afterwards on the
    /// full object. Returns a.
    /// </summary>
    internal static unsafe std.aqz* kqm(std.aqz* a) {
        okm((std.ard*)a, new std._Zero_then_variadic_args_t());
        kqn(a);
        return a;
    }

    /// <summary>
    /// Returns the negation of jdj applied to the two iterators.
    /// </summary>
    internal static unsafe bool kqp(boost.iterators.afs* lhs, boost.iterators.afs* rhs) {
        return !jdj((std.ek*)lhs, (std.ek*)rhs);
    }

    /// <summary>
    /// oii is applied twice, first to _This_arg and then to its result. The second result is
    /// truncated to 32 bits and stored in a's first word.
    /// </summary>
    internal static unsafe std.asd* kre(std.asd* a, pwiz.vendor_api.Thermo.ValueID_String* _This_arg) {
        pwiz.vendor_api.Thermo.ValueID_String* value = oii(_This_arg);
        *(int*)a = (int)oii(value);
        return a;
    }

    /// <summary>
    /// Same double application as kre, using oil.
    /// </summary>
    internal static unsafe std.ase* krh(std.ase* a, pwiz.vendor_api.Thermo.ValueID_Double* _This_arg) {
        pwiz.vendor_api.Thermo.ValueID_Double* value = oil(_This_arg);
        *(int*)a = (int)oil(value);
        return a;
    }

    /// <summary>
    /// Same double application as kre, using oio.
    /// </summary>
    internal static unsafe std.asf* krk(std.asf* a, pwiz.vendor_api.Thermo.ValueID_Long* _This_arg) {
        pwiz.vendor_api.Thermo.ValueID_Long* value = oio(_This_arg);
        *(int*)a = (int)oio(value);
        return a;
    }

    /// <summary>
    /// ktv builds a node from the three forwarded arguments. ktw then places it at _Where, given
    /// both the payload at offset 16 and the node. b carries the outcome back.
    /// </summary>
    internal static unsafe std.ala* krn(std.ajy* a, std.ala* b, std.agh _Where, std.piecewise_construct_t* c, std.yu* d, std.cr* e) {
        std.akz* node = ktv((std.akp*)a, ncz(c), oif(d), ndb(e));
        ktw(a, b, _Where, (std.amz*)((byte*)node + 16), node);
        return b;
    }

    /// <summary>
    /// Lower-bound walk. result starts at the node addressed by the word from pkj, and node at the
    /// link stored at offset 4 of that node. While the byte at offset 13 of node is zero: if
    /// nxz(key at +16, _Keyval) is true the walk follows the link at +8; otherwise node becomes
    /// result and the walk follows the link at +0. If no node qualifies, result stays the starting
    /// node. With a less-than nxz, keys 10/20/30 and key 15 give 20.
    /// </summary>
    internal static unsafe std.akz* krz(std.ajy* a, std.co* _Keyval) {
        std.akz* result = (std.akz*)(*(int*)pkj(pki((std.ali*)a)));
        std.akz* node = (std.akz*)(*(int*)((byte*)result + 4));
        if (*(sbyte*)((byte*)node + 13) == 0) {
            do {
                if (nxz(plo((std.ali*)a), (std.co*)((byte*)node + 16), _Keyval)) {
                    node = (std.akz*)(*(int*)((byte*)node + 8));
                }
                else {
                    result = node;
                    node = (std.akz*)(*(int*)node);
                }
            } while (*(sbyte*)((byte*)node + 13) == 0);
        }
        return result;
    }

    /// <summary>
    /// The character read through jbv is combined by nte with a value jdk derives from the word at
    /// offset 4.
    /// </summary>
    internal static unsafe sbyte ksd(boost.iterators.aek* a) {
        sbyte ch = *jbv((std.ek*)a);
        return nte(jdk(*(int*)((byte*)a + 4)), ch);
    }

    /// <summary>
    /// Same proxy-and-node shape as kpm, using ocd, ocl and kem.
    /// </summary>
    internal static unsafe void kse(std.ant* a, std.aoi* _Pnode) {
        kem(ocl(ocd((std.aor*)a)), _Pnode);
    }

    /// <summary>
    /// odn handles the payload at offset 16 (via odf) before kem handles the node.
    /// </summary>
    internal static unsafe void ksg(std.ani* a, std.aoi* _Newnode) {
        std.aot* proxy = ocl(ocd((std.aor*)a));
        odn(proxy, odf((std.ans*)((byte*)_Newnode + 16)));
        kem(proxy, _Newnode);
    }

    /// <summary>
    /// Same proxy-and-node shape, using ocf, ocm and ken.
    /// </summary>
    internal static unsafe void ksh(std.anw* a, std.aok* _Pnode) {
        ken(ocm(ocf((std.aou*)a)), _Pnode);
    }

    /// <summary>
    /// odo takes the payload at offset 16 (via ode) before ken takes the node.
    /// </summary>
    internal static unsafe void ksj(std.ank* a, std.aok* _Newnode) {
        std.aow* proxy = ocm(ocf((std.aou*)a));
        odo(proxy, ode((std.anv*)((byte*)_Newnode + 16)));
        ken(proxy, _Newnode);
    }

    /// <summary>
    /// Same proxy-and-node shape, using och, ocn and keo.
    /// </summary>
    internal static unsafe void ksk(std.anz* a, std.aom* _Pnode) {
        keo(ocn(och((std.aox*)a)), _Pnode);
    }

    /// <summary>
    /// odp takes the payload at offset 16 (via odd) before keo takes the node.
    /// </summary>
    internal static unsafe void ksm(std.anm* a, std.aom* _Newnode) {
        std.aoz* proxy = ocn(och((std.aox*)a));
        odp(proxy, odd((std.any*)((byte*)_Newnode + 16)));
        keo(proxy, _Newnode);
    }

    /// <summary>
    /// Returns what old yields after obv and pld are applied to the object.
    /// </summary>
    internal static unsafe uint ksn(std.ajc* a) {
        return old(pld(obv((std.aoa*)a)));
    }

    /// <summary>
    /// Same proxy-and-node shape, using ofc, ofg and kkx.
    /// </summary>
    internal static unsafe void kso(std.aqn* a, std.aql* _Pnode) {
        kkx(ofg(ofc((std.aqt*)a)), _Pnode);
    }

    /// <summary>
    /// Overload that does the work beside the empty tag version: ogs gets the payload at offset 16
    /// (via ogr), then kkx gets the node.
    /// </summary>
    internal static unsafe void kpq(std.aqg* a, std.aql* _Newnode) {
        std.aqy* proxy = ofg(ofc((std.aqt*)a));
        ogs(proxy, ogr((boost.aqh*)((byte*)_Newnode + 16)));
        kkx(proxy, _Newnode);
    }

    /// <summary>
    /// Returns ole's result after plg and pli are applied.
    /// </summary>
    internal static unsafe uint ksq(std.aqg* a) {
        return ole(pli(plg((std.aqt*)a)));
    }

    /// <summary>
    /// Same proxy-and-node shape, using ocj, ocp and keq.
    /// </summary>
    internal static unsafe void ksr(std.aoq* a, std.aop* _Pnode) {
        keq(ocp(ocj((std.apb*)a)), _Pnode);
    }

    /// <summary>
    /// Overload that does the work beside the empty tag version: odl gets the payload at offset 16
    /// (via odk), then keq gets the node.
    /// </summary>
    internal static unsafe void kpr(std.agy* a, std.aop* _Newnode) {
        std.apd* proxy = ocp(ocj((std.apb*)a));
        odl(proxy, odk((boost.ajw*)((byte*)_Newnode + 16)));
        keq(proxy, _Newnode);
    }

    /// <summary>
    /// Returns olf's result after pky and ple are applied.
    /// </summary>
    internal static unsafe uint kst(std.agy* a) {
        return olf(ple(pky((std.apb*)a)));
    }

    /// <summary>
    /// Returns olg's result after nyi and pkk are applied.
    /// </summary>
    internal static unsafe uint ksu(std.aji* a) {
        return olg(pkk(nyi((std.aks*)a)));
    }

    /// <summary>
    /// Returns olh's result after pkg and pkl are applied.
    /// </summary>
    internal static unsafe uint ksv(std.ajj* a) {
        return olh(pkl(pkg((std.ald*)a)));
    }

    /// <summary>
    /// Returns oli's result after lzh and lzi are applied.
    /// </summary>
    internal static unsafe uint ksw(std.xf* a) {
        return oli(lzi(lzh((std.dz*)a)));
    }

    /// <summary>
    /// Copies both 32-bit words from r into a and returns a.
    /// </summary>
    internal static unsafe boost.yr* ktd(boost.yr* a, boost.yr* r) {
        *(int*)a = *(int*)r;
        *(int*)((byte*)a + 4) = *(int*)((byte*)r + 4);
        return (a);
    }

    /// <summary>
    /// Fills res with the bytes [beg, beg+size), an optional one-character prefix and fill
    /// characters up to width w. nxf clears res first, so earlier contents never survive. Padding
    /// is only added when w is positive and larger than size.
    /// </summary>
    internal static unsafe void ktg(std.co* res, sbyte* beg, uint size, long w, sbyte fill_char, int f, sbyte prefix_space, bool center) {
        nxf(res, 0U, 0);
        if (w > 0L) {
            uint num1 = (uint)w;
            if (num1 > size) {
                long num2;
                if (prefix_space == (sbyte)0) {
                    num2 = 0L;
                }
                else {
                    num2 = 1L;
                }
                // The padding count excludes the prefix. For w=7, size=3 with a prefix, num3 is 3.
                long num3 = w - size - num2;
                long num4 = 0L;
                long num5;
                jcu(res, num1);
                // When centered, the trailing side gets the smaller half and the leading side the
                // rest: num3=3 gives 2 before and 1 after. Flag bit 64 puts all padding after the
                // text; otherwise it all goes before.
                if (center) {
                    num4 = num3 / 2L;
                    num5 = num3 - num4;
                }
                else if ((f & 64) != 0) {
                    num4 = num3;
                    num5 = 0L;
                }
                else {
                    num5 = num3;
                }
                // Output order is leading fill, prefix, text, trailing fill, so the example yields
                // 2+1+3+1 = 7 characters.
                if (num5 != 0L) {
                    jbz(res, (uint)num5, fill_char);
                }
                if (prefix_space != 0) {
                    jbz(res, 1U, prefix_space);
                }
                if (size != 0U) {
                    jbz(res, beg, size);
                }
                if (num4 != 0L) {
                    jbz(res, (uint)num4, fill_char);
                }
                return;
            }
        }
        // Reached when w is non-positive or not larger than size. No fill is added, and the result
        // may be longer than w.
        int num6;
        if (prefix_space == (sbyte)0) {
            num6 = 0;
        }
        else {
            num6 = 1;
        }
        jcu(res, (uint)num6 + size);
        if (prefix_space != 0) {
            jbz(res, 1U, prefix_space);
        }
        if (size != 0U) {
            jbz(res, beg, size);
        }
    }

    /// <summary>
    /// The int reached through omx and ofu is copied into a's first word, and kvq initializes the
    /// part at offset 4. _Val2 is not read.
    /// </summary>
    internal static unsafe std.akm* ktk(std.akm* a, std.piecewise_construct_t __unnamed000, std.aby* _Val1, std.cr* _Val2) {
        int* int32Ptr1 = ofu(*(int*)omx(_Val1));
        *(int*)a = *int32Ptr1;
        kvq((std.ajk*)((byte*)a + 4));
        return a;
    }

    /// <summary>
    /// Copies the int found through omy and onm, and sets the double at offset 8 to zero.
    /// </summary>
    internal static unsafe std.aka* ktl(std.aka* a, std.piecewise_construct_t __unnamed000, std.arh* _Val1, std.cr* _Val2) {
        int* int32Ptr1 = onm(*(int*)omy(_Val1));
        *(int*)a = *int32Ptr1;
        *(double*)((nint)a + 8) = 0;
        return a;
    }

    /// <summary>
    /// Same as ktl but reaches the int through omx and ofu.
    /// </summary>
    internal static unsafe std.aka* ktm(std.aka* a, std.piecewise_construct_t __unnamed000, std.aby* _Val1, std.cr* _Val2) {
        int* int32Ptr1 = ofu(*(int*)omx(_Val1));
        *(int*)a = *int32Ptr1;
        *(double*)((nint)a + 8) = 0;
        return a;
    }

    /// <summary>
    /// Does nothing for a null x. Otherwise calls olz with a count of 1.
    /// </summary>
    internal static unsafe void kub(boost.xpressive.detail.aof* x) {
        if (x != null)
            olz(x, 1U);
    }

    /// <summary>
    /// Returns omc's result after pks and pla are applied.
    /// </summary>
    internal static unsafe uint kue(std.ani* a) {
        return omc(pla(pks((std.aor*)a)));
    }

    internal static unsafe uint kuf(std.ank* a) {
        return omd(plb(pku((std.aou*)a)));
    }

    internal static unsafe uint kug(std.anm* a) {
        return ome(plc(pkw((std.aox*)a)));
    }

    /// <summary>
    /// Same proxy-and-node shape, using nyv, nzc and jzl.
    /// </summary>
    internal static unsafe void kuh(std.akp* a, std.akz* _Pnode) {
        jzl(nzc(nyv((std.ali*)a)), _Pnode);
    }

    /// <summary>
    /// oaq gets the payload at offset 16 (via oap) before jzl gets the node.
    /// </summary>
    internal static unsafe void kuj(std.ajy* a, std.akz* _Newnode) {
        std.alk* proxy = nzc(nyv((std.ali*)a));
        oaq(proxy, oap((std.amz*)((byte*)_Newnode + 16)));
        jzl(proxy, _Newnode);
    }

    /// <summary>
    /// Same class-mask test as kpz, but the table starts at offset 8 and the mask sits at offset
    /// 540.
    /// </summary>
    internal static unsafe bool kuk(boost.xpressive.aju* a, sbyte ch) {
        return *(ushort*)((byte*)a + 540) != 0 && (*(ushort*)((byte)ch * 2 + (byte*)a + 8) & *(ushort*)((byte*)a + 540)) != 0;
    }

    /// <summary>
    /// Copies the first int of the ValueID_String reached through onn and oii into a, and zeros the
    /// second word.
    /// </summary>
    internal static unsafe std.ans* kvb(std.ans* a, std.piecewise_construct_t __unnamed000, std.asd* _Val1, std.cr* _Val2) {
        pwiz.vendor_api.Thermo.ValueID_String* value_ID_String = oii(*(int*)onn(_Val1));
        *(int*)a = *(int*)value_ID_String;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    /// <summary>
    /// Same as kvb through ono and oil.
    /// </summary>
    internal static unsafe std.anv* kvc(std.anv* a, std.piecewise_construct_t __unnamed000, std.ase* _Val1, std.cr* _Val2) {
        pwiz.vendor_api.Thermo.ValueID_Double* value_ID_Double = oil(*(int*)ono(_Val1));
        *(int*)a = *(int*)value_ID_Double;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    /// <summary>
    /// Same as kvb through onp and oio.
    /// </summary>
    internal static unsafe std.any* kvd(std.any* a, std.piecewise_construct_t __unnamed000, std.asf* _Val1, std.cr* _Val2) {
        pwiz.vendor_api.Thermo.ValueID_Long* valueIdLong = oio(*(int*)onp(_Val1));
        *(int*)a = *(int*)valueIdLong;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    /// <summary>
    /// Same null-guarded klv call as kpe.
    /// </summary>
    internal static unsafe void kvl(boost.aty* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kvm(boost.aua* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    /// <summary>
    /// Returns omv's result after pki and pkm are applied.
    /// </summary>
    internal static unsafe uint kvp(std.ajy* a) {
        return omv(pkm(pki((std.ali*)a)));
    }

    /// <summary>
    /// Writes kvt's result into the int slot reached through pko and pkq.
    /// </summary>
    internal static unsafe void kvs(std.anq* a) {
        *(int*)pkq(pko((std.aoa*)a)) = kvt(a);
    }

    /// <summary>
    /// Ignores both arguments and has no effect.
    /// </summary>
    internal static unsafe void kvv(boost.ata* ppx, boost.io.ajg* p) {
    }

    /// <summary>
    /// Same null-guarded klv call as kpe; the methods down to kxz repeat it for their own types.
    /// </summary>
    internal static unsafe void kxb(boost.aum* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxd(boost.auo* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxf(boost.auq* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxh(boost.aus* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxj(boost.auu* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxk(boost.auw* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxl(boost.auy* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxm(boost.ava* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxn(boost.avc* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxo(boost.ave* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxp(boost.avg* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxq(boost.avi* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxr(boost.avk* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxs(boost.avm* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxt(boost.avo* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxu(boost.avq* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxv(boost.avs* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxw(boost.avu* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxx(boost.avw* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kxz(boost.avy* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    /// <summary>
    /// Always sets the byte at offset 33 to 1. A negated mask is passed to oni for the container at
    /// offset 36; a plain mask is ORed into the 16-bit accumulator at offset 34. kzi reads both
    /// back.
    /// </summary>
    internal static unsafe void kyd(boost.xpressive.detail.aig* a, ushort* m, bool no) {
        *(sbyte*)((byte*)a + 33) = (sbyte)1;
        if (no)
            oni((std.atm*)((byte*)a + 36), m);
        else
            *(short*)((byte*)a + 34) = (short)(*m | *(ushort*)((byte*)a + 34));
    }

    /// <summary>
    /// Adds the inclusive range from..to to the bit set. Nothing is added when from &gt; to. In the
    /// plain case 'a'..'c' sets bits 97, 98 and 99, and negative chars map to 128–255 through the
    /// byte cast.
    /// </summary>
    internal static unsafe void kye(boost.xpressive.detail.aig* a, sbyte from, sbyte to, boost.xpressive.ajt* tr, bool icase) {
        if (icase)
        {
            kzn((boost.xpressive.detail.aug*)a, from, to, tr);
        }
        else
        {
            int num = from;
            if (num <= to)
            {
                do
                {
                    kzz((std.aqw*)a, (byte)num, true);
                    num++;
                }
                while (num <= to);
            }
        }
    }

    /// <summary>
    /// With icase, the character is first passed through nux with the int at offset 520 of tr, and
    /// the low byte of the result becomes the bit position.
    /// </summary>
    internal static unsafe void kyf(boost.xpressive.detail.aig* a, sbyte ch, boost.xpressive.ajt* tr, bool icase) {
        if (icase)
        {
            kzz((std.aqw*)a, (byte)nux(*(int*)((byte*)tr + 520), ch), true);
        }
        else
        {
            kzz((std.aqw*)a, (byte)ch, true);
        }
    }

    /// <summary>
    /// Negative values give cNegOverflow, values up to nul() inclusive give cInRange, and larger
    /// values give cPosOverflow. For example, s = -1 gives cNegOverflow.
    /// </summary>
    internal static boost.numeric.range_check_result kyg(int s) {
        boost.numeric.range_check_result range_check_result;
        if (s < 0)
        {
            range_check_result = boost.numeric.range_check_result.cNegOverflow;
        }
        else
        {
            if (s <= nul())
            {
                range_check_result = boost.numeric.range_check_result.cInRange;
            }
            else
            {
                range_check_result = boost.numeric.range_check_result.cPosOverflow;
            }
        }
        return range_check_result;
    }

    /// <summary>
    /// Scans the four 64-bit words from the highest down and returns false at the first non-zero
    /// one. The result is true only when all 256 bits are clear.
    /// </summary>
    internal static unsafe bool kyh(boost.xpressive.detail.aug* a) {
        int index = 3;
        do
        {
            if (*(long*)(index * 8 + (byte*)a) != 0L)
            {
                return false;
            }
            index--;
        }
        while (0 <= index);
        return true;
    }

    /// <summary>
    /// Returns arg unchanged.
    /// </summary>
    internal static unsafe boost.io.ajg** kyi(boost.io.ahm.No_Op* a, boost.io.ajg** arg) {
        return arg;
    }

    /// <summary>
    /// Sets bits in basic from compound in three steps. First, each byte value 0–255 whose tr entry
    /// shares a bit with the accumulated mask at 34 is set. Next, for every mask in the container
    /// at 36, each byte whose entry shares no bit with that mask is set. Finally, if the byte at 32
    /// is non-zero, lag flips all 256 bits. Inversion comes last, so it also flips bits that basic
    /// already held.
    /// </summary>
    internal static unsafe void kzi(boost.xpressive.detail.aue* basic, boost.xpressive.detail.aig* compound, boost.xpressive.ajt* tr) {
        ushort num = *(ushort*)((byte*)compound + 34);
        if (num != 0) {
            ushort index = num;
            int num2 = 0;
            do
            {
                byte ch = (byte)num2;
                if ((*(ushort*)(ch * 2 + (byte*)tr) & index) != 0)
                {
                    kzz((std.aqw*)basic, ch, true);
                }
                num2++;
            }
            while (num2 <= 255);
        }
        if (!onf((std.atm*)((byte*)compound + 36)))
        {
            uint num4 = 0;
            if (num4 < onl((std.atm*)((byte*)compound + 36)))
            {
                do
                {
                    ushort mask = *onu((std.atm*)((byte*)compound + 36), num4);
                    int num5 = 0;
                    do
                    {
                        byte negatedCh = (byte)num5;
                        if ((*(ushort*)(negatedCh * 2 + (byte*)tr) & mask) == 0)
                        {
                            kzz((std.aqw*)basic, negatedCh, true);
                        }
                        num5++;
                    }
                    while (num5 <= 255);
                    num4++;
                }
                while (num4 < onl((std.atm*)((byte*)compound + 36)));
            }
        }
        if (*(byte*)((byte*)compound + 32) == 0)
            return;
        lag((std.aqw*)basic);
    }

    /// <summary>
    /// Returns immediately when from &gt; to. Otherwise each char in the inclusive range is mapped
    /// by nux with the int at offset 520 of tr, and that result's bit is set. Two chars that map to
    /// the same value set one bit.
    /// </summary>
    internal static unsafe void kzn(boost.xpressive.detail.aug* a, sbyte from, sbyte to, boost.xpressive.ajt* tr) {
        int num = from;
        if (num > to)
            return;
        boost.xpressive.ajt* ajtPtr = (boost.xpressive.ajt*)((byte*)tr + 520);
        do
        {
            kzz((std.aqw*)a, (byte)nux(*(int*)ajtPtr, (sbyte)num), true);
            num++;
        }
        while (num <= to);
    }

    /// <summary>
    /// Same null-guarded klv call as kpe; kzq through kzw below repeat it.
    /// </summary>
    internal static unsafe void kzo(boost.awh* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kzq(boost.awj* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kzs(boost.awl* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kzu(boost.awn* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    internal static unsafe void kzw(boost.awp* a) {
        uint num = *(uint*)a;
        if (num != 0U)
            klv(num + 4U);
    }

    /// <summary>
    /// Zeros both 32-bit words and returns a. ldt, ldu and ldv do the same.
    /// </summary>
    internal static unsafe std.anp* kzy(std.anp* a) {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    /// <summary>
    /// Positions of 256 or more are passed to kum. The word index is _Pos &gt;&gt; 6, and the bit
    /// within that word is _Pos &amp; 63, because C# masks long shift counts to six bits. For
    /// example 130 selects the word at byte 16, bit 2. Returns a for chaining.
    /// </summary>
    internal static unsafe std.aqw* kzz(std.aqw* a, uint _Pos, bool _Val) {
        if (_Pos >= 256U)
            kum(a);
        if (_Val) {
            std.aqw* aqwPtr = (std.aqw*)((byte*)a + (_Pos >> 6) * 8U);
            *(long*)aqwPtr = *(long*)aqwPtr | 1L << (int)_Pos;
        }
        else {
            std.aqw* aqwPtr = (std.aqw*)((byte*)a + (_Pos >> 6) * 8U);
            *(long*)aqwPtr = *(long*)aqwPtr & ~(1L << (int)_Pos);
        }
        return a;
    }

    /// <summary>
    /// Complements each of the four words, so every bit in the 256-bit set flips.
    /// </summary>
    internal static unsafe std.aqw* lag(std.aqw* a) {
        int index = 3;
        do
        {
            *(long*)(index * 8 + (byte*)a) = ~*(long*)(index * 8 + (byte*)a);
            index--;
        }
        while (index >= 0);
        return a;
    }

    /// <summary>
    /// Compares the NUL-terminated name with the range [begin, end) and is true only on an exact
    /// match. "ab" against "abc" fails because begin has not reached end when the name ends. An
    /// empty name matches only an empty range.
    /// </summary>
    internal static unsafe bool lah(sbyte* name, sbyte* begin, sbyte* end) {
        sbyte ch = *name;
        if (ch != (sbyte)0) {
            do
            {
                if (begin == end)
                    return false;
                if (ch != *begin)
                    return false;
                name++;
                begin++;
                ch = *name;
            }
            while (ch != (sbyte)0);
        }
        return begin == end;
    }

    /// <summary>
    /// Writes ldq's result into the slot reached through ocd and oce. ldo and ldp follow with their
    /// own accessors.
    /// </summary>
    internal static unsafe void ldn(std.ant* a) {
        *(int*)oce(ocd((std.aor*)a)) = ldq(a);
    }

    internal static unsafe void ldo(std.anw* a) {
        *(int*)ocg(ocf((std.aou*)a)) = ldr(a);
    }

    internal static unsafe void ldp(std.anz* a) {
        *(int*)oci(och((std.aox*)a)) = lds(a);
    }

    internal static unsafe std.aoh* ldt(std.aoh* a) {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    internal static unsafe std.aoj* ldu(std.aoj* a) {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    internal static unsafe std.aol* ldv(std.aol* a) {
        *(int*)a = 0;
        *(int*)((byte*)a + 4) = 0;
        return (a);
    }

    /// <summary>
    /// Returns the address of the member at offset 8, not a copy. lee does the same for offset 20.
    /// </summary>
    internal static unsafe std.bbw* led(pwiz.vendor_api.UIMF.UIMFReaderImpl* a) {
        return ((std.bbw*)((nint)a + 8));
    }

    internal static unsafe std.bbx* lee(pwiz.vendor_api.UIMF.UIMFReaderImpl* a) {
        return ((std.bbx*)((nint)a + 20));
    }

    /// <summary>
    /// Reads the int at offset 28 as unsigned, so a negative stored value comes back as a large
    /// number. leg reads offset 32 the same way.
    /// </summary>
    internal static unsafe uint lef(pwiz.vendor_api.UIMF.UIMFReaderImpl* a) {
        return (uint)*(int*)((byte*)a + 28);
    }

    internal static unsafe uint leg(pwiz.vendor_api.UIMF.UIMFReaderImpl* a) {
        return (uint)*(int*)((byte*)a + 32);
    }

    /// <summary>
    /// Always returns true, and lei always returns false, whatever the reader holds.
    /// </summary>
    internal static unsafe bool leh(pwiz.vendor_api.UIMF.UIMFReaderImpl* a) {
        return true;
    }

    internal static unsafe bool lei(pwiz.vendor_api.UIMF.UIMFReaderImpl* a) {
        return false;
    }

    /// <summary>
    /// Field readers for DriftScanInfoImpl at offsets 4 to 40. lek casts the int to FrameType
    /// without a range check, so values outside the enum pass through.
    /// </summary>
    internal static unsafe int lej(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return *(int*)((byte*)a + 4);
    }

    internal static unsafe pwiz.vendor_api.UIMF.FrameType lek(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return (pwiz.vendor_api.UIMF.FrameType)(*(int*)((byte*)a + 8));
    }

    internal static unsafe int lel(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return *(int*)((byte*)a + 12);
    }

    internal static unsafe double lem(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return *(double*)((byte*)a + 16);
    }

    internal static unsafe double len(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return *(double*)((byte*)a + 24);
    }

    internal static unsafe int leo(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return *(int*)((byte*)a + 32);
    }

    internal static unsafe double lep(pwiz.vendor_api.UIMF.DriftScanInfoImpl* a) {
        return *(double*)((byte*)a + 40);
    }

    /// <summary>
    /// Applies oqe to the object under the bca view.
    /// </summary>
    internal static unsafe void les(std.bbx* a) {
        oqe((std.bca*)a);
    }

    internal static unsafe void leu(sqlite3pp.query* a) {
        orf((sqlite3pp.statement*)a);
    }

    /// <summary>
    /// Applies jag to the shared_count member at offset 4.
    /// </summary>
    internal static unsafe void lez(boost.bbz* a) {
        jag((boost.detail.shared_count*)((byte*)a + 4));
    }

    /// <summary>
    /// Returns 0 whatever the arguments; lfc does the same.
    /// </summary>
    internal static unsafe double lfb(pwiz.vendor_api.UIMF.UIMFReaderImpl* a, double driftTimeInMilliseconds, double mz, int charge) {
        return 0;
    }

    internal static unsafe double lfc(pwiz.vendor_api.UIMF.UIMFReaderImpl* a, double ccs, double mz, int charge) {
        return 0;
    }

    /// <summary>
    /// The first word holds a GCHandle stored as an integer. FromIntPtr rebuilds the handle, and
    /// Target is cast to DataReader. A zero slot makes FromIntPtr throw, which is what lfj leaves
    /// behind.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe UIMFLibrary.DataReader lfi(bcc* a) {
        nint ptr = new IntPtr(*(int*)a);
        GCHandle gcHandle = GCHandle.FromIntPtr(ptr);
        return (UIMFLibrary.DataReader)gcHandle.Target;
    }

    /// <summary>
    /// Frees the handle, so the DataReader is no longer kept reachable by it. The slot is then
    /// zeroed so that the freed value cannot be turned back into a handle.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void lfj(bcc* a) {
        nint ptr = new IntPtr(*(int*)a);
        GCHandle gcHandle = GCHandle.FromIntPtr(ptr);
        gcHandle.Free();
        *(int*)a = 0;
    }
}
