/*
 * Maps lookup keys to a pair of display strings and returns one of the two according to the home
 * region in the app settings. Every key and text comes from StringDecoder2.ResolveString, and all
 * of them are resolved together when the type is first used. This builds one shared dictionary
 * that nothing in the class changes afterwards. GetText, TryGetText and GetFormattedText look a
 * key up the same way and differ only in what they return on a miss or a formatting failure.
 * UsePrimaryText reads the region from AppSettings on every call, so a change in settings takes
 * effect at the next lookup without rebuilding the table.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Quản lý ngôn ngữ - Localization theo nhóm chức năng
/// </summary>
public static class TextResources2
{
    /// <summary>
    /// The static initializer builds this once, resolving a key and two texts for each of more than
    /// two hundred entries before the first lookup returns. Index-initializer syntax calls the
    /// indexer setter, not Add, so two keys that resolve to the same text do not throw: the later
    /// entry silently replaces the earlier one. Several keys reuse the same pair of text ids, and
    /// some entries pass one id for both texts, so those keys give identical text in either region.
    /// Matching uses the default comparer, which is ordinal and case-sensitive. An exception while
    /// resolving fails the type initializer, making every later use of the class throw.
    /// </summary>
    private static readonly Dictionary<string, TextPair> _translations = new Dictionary<string, TextPair>
    {
        [StringDecoder2.ResolveString(1901976174)] = new TextPair(StringDecoder2.ResolveString(1901961175), StringDecoder2.ResolveString(1901948895)),
        [StringDecoder2.ResolveString(1901974629)] = new TextPair(StringDecoder2.ResolveString(1901948907), StringDecoder2.ResolveString(1901948926)),
        [StringDecoder2.ResolveString(1901948686)] = new TextPair(StringDecoder2.ResolveString(1901948689), StringDecoder2.ResolveString(1901948732)),
        [StringDecoder2.ResolveString(1901975136)] = new TextPair(StringDecoder2.ResolveString(1901981746), StringDecoder2.ResolveString(1901952893)),
        [StringDecoder2.ResolveString(1901976092)] = new TextPair(StringDecoder2.ResolveString(1901948739), StringDecoder2.ResolveString(1901948739)),
        [StringDecoder2.ResolveString(1901963692)] = new TextPair(StringDecoder2.ResolveString(1901948762), StringDecoder2.ResolveString(1901948762)),
        [StringDecoder2.ResolveString(1901964850)] = new TextPair(StringDecoder2.ResolveString(1901948753), StringDecoder2.ResolveString(1901948044)),
        [StringDecoder2.ResolveString(1901976219)] = new TextPair(StringDecoder2.ResolveString(1901948072), StringDecoder2.ResolveString(1901948111)),
        [StringDecoder2.ResolveString(1901976226)] = new TextPair(StringDecoder2.ResolveString(1901948125), StringDecoder2.ResolveString(1901948130)),
        [StringDecoder2.ResolveString(1901964888)] = new TextPair(StringDecoder2.ResolveString(1901948158), StringDecoder2.ResolveString(1901947971)),
        [StringDecoder2.ResolveString(1901974598)] = new TextPair(StringDecoder2.ResolveString(1901948028), StringDecoder2.ResolveString(1901948343)),
        [StringDecoder2.ResolveString(1901976247)] = new TextPair(StringDecoder2.ResolveString(1901948372), StringDecoder2.ResolveString(1901948203)),
        [StringDecoder2.ResolveString(1901964927)] = new TextPair(StringDecoder2.ResolveString(1901948234), StringDecoder2.ResolveString(1901941385)),
        [StringDecoder2.ResolveString(1901965068)] = new TextPair(StringDecoder2.ResolveString(1901941420), StringDecoder2.ResolveString(1901941251)),
        [StringDecoder2.ResolveString(1901965089)] = new TextPair(StringDecoder2.ResolveString(1901941344), StringDecoder2.ResolveString(1901968215)),
        [StringDecoder2.ResolveString(1901965135)] = new TextPair(StringDecoder2.ResolveString(1901941641), StringDecoder2.ResolveString(1901941702)),
        [StringDecoder2.ResolveString(1901964428)] = new TextPair(StringDecoder2.ResolveString(1901941754), StringDecoder2.ResolveString(1901941613)),
        [StringDecoder2.ResolveString(1901976096)] = new TextPair(StringDecoder2.ResolveString(1901940907), StringDecoder2.ResolveString(1901940988)),
        [StringDecoder2.ResolveString(1901964449)] = new TextPair(StringDecoder2.ResolveString(1901940825), StringDecoder2.ResolveString(1901941150)),
        [StringDecoder2.ResolveString(1901964489)] = new TextPair(StringDecoder2.ResolveString(1901941171), StringDecoder2.ResolveString(1901941236)),
        [StringDecoder2.ResolveString(1901974861)] = new TextPair(StringDecoder2.ResolveString(1901941032), StringDecoder2.ResolveString(1901941047)),
        [StringDecoder2.ResolveString(1901974905)] = new TextPair(StringDecoder2.ResolveString(1901941062), StringDecoder2.ResolveString(1901942445)),
        [StringDecoder2.ResolveString(1901976274)] = new TextPair(StringDecoder2.ResolveString(1901942489), StringDecoder2.ResolveString(1901942508)),
        [StringDecoder2.ResolveString(1901976307)] = new TextPair(StringDecoder2.ResolveString(1901942512), StringDecoder2.ResolveString(1901942327)),
        [StringDecoder2.ResolveString(1901964526)] = new TextPair(StringDecoder2.ResolveString(1901942359), StringDecoder2.ResolveString(1901942702)),
        [StringDecoder2.ResolveString(1901964300)] = new TextPair(StringDecoder2.ResolveString(1901942720), StringDecoder2.ResolveString(1901941901)),
        [StringDecoder2.ResolveString(1901974921)] = new TextPair(StringDecoder2.ResolveString(1901941969), StringDecoder2.ResolveString(1901941806)),
        [StringDecoder2.ResolveString(1901974935)] = new TextPair(StringDecoder2.ResolveString(1901941825), StringDecoder2.ResolveString(1901941880)),
        [StringDecoder2.ResolveString(1901964677)] = new TextPair(StringDecoder2.ResolveString(1901942144), StringDecoder2.ResolveString(1901942213)),
        [StringDecoder2.ResolveString(1901963679)] = new TextPair(StringDecoder2.ResolveString(1901942270), StringDecoder2.ResolveString(1901942047)),
        [StringDecoder2.ResolveString(1901963768)] = new TextPair(StringDecoder2.ResolveString(1901942051), StringDecoder2.ResolveString(1901942114)),
        [StringDecoder2.ResolveString(1901963725)] = new TextPair(StringDecoder2.ResolveString(1901943431), StringDecoder2.ResolveString(1901943447)),
        [StringDecoder2.ResolveString(1901963544)] = new TextPair(StringDecoder2.ResolveString(1901943463), StringDecoder2.ResolveString(1901943498)),
        [StringDecoder2.ResolveString(1901964962)] = new TextPair(StringDecoder2.ResolveString(1901943507), StringDecoder2.ResolveString(1901943548)),
        [StringDecoder2.ResolveString(1901963577)] = new TextPair(StringDecoder2.ResolveString(1901943320), StringDecoder2.ResolveString(1901943351)),
        [StringDecoder2.ResolveString(1901964992)] = new TextPair(StringDecoder2.ResolveString(1901943364), StringDecoder2.ResolveString(1901943721)),
        [StringDecoder2.ResolveString(1901963610)] = new TextPair(StringDecoder2.ResolveString(1901943751), StringDecoder2.ResolveString(1901943776)),
        [StringDecoder2.ResolveString(1901963622)] = new TextPair(StringDecoder2.ResolveString(1901943792), StringDecoder2.ResolveString(1901943597)),
        [StringDecoder2.ResolveString(1901964934)] = new TextPair(StringDecoder2.ResolveString(1901943607), StringDecoder2.ResolveString(1901943638)),
        [StringDecoder2.ResolveString(1901965048)] = new TextPair(StringDecoder2.ResolveString(1901943653), StringDecoder2.ResolveString(1901942948)),
        [StringDecoder2.ResolveString(1901942983)] = new TextPair(StringDecoder2.ResolveString(1901976404), StringDecoder2.ResolveString(1901942998)),
        [StringDecoder2.ResolveString(1901943008)] = new TextPair(StringDecoder2.ResolveString(1901943031), StringDecoder2.ResolveString(1901942788)),
        [StringDecoder2.ResolveString(1901942824)] = new TextPair(StringDecoder2.ResolveString(1901942847), StringDecoder2.ResolveString(1901984556)),
        [StringDecoder2.ResolveString(1901942848)] = new TextPair(StringDecoder2.ResolveString(1901942871), StringDecoder2.ResolveString(1901942904)),
        [StringDecoder2.ResolveString(1901943182)] = new TextPair(StringDecoder2.ResolveString(1901976436), StringDecoder2.ResolveString(1901976436)),
        [StringDecoder2.ResolveString(1901943197)] = new TextPair(StringDecoder2.ResolveString(1901943212), StringDecoder2.ResolveString(1901975699)),
        [StringDecoder2.ResolveString(1901943243)] = new TextPair(StringDecoder2.ResolveString(1901943258), StringDecoder2.ResolveString(1901943267)),
        [StringDecoder2.ResolveString(1901943294)] = new TextPair(StringDecoder2.ResolveString(1901943053), StringDecoder2.ResolveString(1901943068)),
        [StringDecoder2.ResolveString(1901943080)] = new TextPair(StringDecoder2.ResolveString(1901943103), StringDecoder2.ResolveString(1901975955)),
        [StringDecoder2.ResolveString(1901943114)] = new TextPair(StringDecoder2.ResolveString(1901975648), StringDecoder2.ResolveString(1901975648)),
        [StringDecoder2.ResolveString(1901943129)] = new TextPair(StringDecoder2.ResolveString(1901943144), StringDecoder2.ResolveString(1901943163)),
        [StringDecoder2.ResolveString(1901943157)] = new TextPair(StringDecoder2.ResolveString(1901944452), StringDecoder2.ResolveString(1901944465)),
        [StringDecoder2.ResolveString(1901944492)] = new TextPair(StringDecoder2.ResolveString(1901944499), StringDecoder2.ResolveString(1901944516)),
        [StringDecoder2.ResolveString(1901944559)] = new TextPair(StringDecoder2.ResolveString(1901944499), StringDecoder2.ResolveString(1901944516)),
        [StringDecoder2.ResolveString(1901944574)] = new TextPair(StringDecoder2.ResolveString(1901944333), StringDecoder2.ResolveString(1901944324)),
        [StringDecoder2.ResolveString(1901944340)] = new TextPair(StringDecoder2.ResolveString(1901975794), StringDecoder2.ResolveString(1901975794)),
        [StringDecoder2.ResolveString(1901944379)] = new TextPair(StringDecoder2.ResolveString(1901944394), StringDecoder2.ResolveString(1901944384)),
        [StringDecoder2.ResolveString(1901944403)] = new TextPair(StringDecoder2.ResolveString(1901944418), StringDecoder2.ResolveString(1901944719)),
        [StringDecoder2.ResolveString(1901944731)] = new TextPair(StringDecoder2.ResolveString(1901944746), StringDecoder2.ResolveString(1901975598)),
        [StringDecoder2.ResolveString(1901944763)] = new TextPair(StringDecoder2.ResolveString(1901975738), StringDecoder2.ResolveString(1901975738)),
        [StringDecoder2.ResolveString(1901944778)] = new TextPair(StringDecoder2.ResolveString(1901975606), StringDecoder2.ResolveString(1901975606)),
        [StringDecoder2.ResolveString(1901944793)] = new TextPair(StringDecoder2.ResolveString(1901944808), StringDecoder2.ResolveString(1901944808)),
        [StringDecoder2.ResolveString(1901944830)] = new TextPair(StringDecoder2.ResolveString(1901944589), StringDecoder2.ResolveString(1901944581)),
        [StringDecoder2.ResolveString(1901944593)] = new TextPair(StringDecoder2.ResolveString(1901944608), StringDecoder2.ResolveString(1901944630)),
        [StringDecoder2.ResolveString(1901944642)] = new TextPair(StringDecoder2.ResolveString(1901944657), StringDecoder2.ResolveString(1901944696)),
        [StringDecoder2.ResolveString(1901943947)] = new TextPair(StringDecoder2.ResolveString(1901943962), StringDecoder2.ResolveString(1901943958)),
        [StringDecoder2.ResolveString(1901943969)] = new TextPair(StringDecoder2.ResolveString(1901943984), StringDecoder2.ResolveString(1901944025)),
        [StringDecoder2.ResolveString(1901944043)] = new TextPair(StringDecoder2.ResolveString(1901944058), StringDecoder2.ResolveString(1901943821)),
        [StringDecoder2.ResolveString(1901943827)] = new TextPair(StringDecoder2.ResolveString(1901943842), StringDecoder2.ResolveString(1901975946)),
        [StringDecoder2.ResolveString(1901943865)] = new TextPair(StringDecoder2.ResolveString(1901943880), StringDecoder2.ResolveString(1901943877)),
        [StringDecoder2.ResolveString(1901943895)] = new TextPair(StringDecoder2.ResolveString(1901943910), StringDecoder2.ResolveString(1901975646)),
        [StringDecoder2.ResolveString(1901943921)] = new TextPair(StringDecoder2.ResolveString(1901944192), StringDecoder2.ResolveString(1901944237)),
        [StringDecoder2.ResolveString(1901944248)] = new TextPair(StringDecoder2.ResolveString(1901944271), StringDecoder2.ResolveString(1901944261)),
        [StringDecoder2.ResolveString(1901944290)] = new TextPair(StringDecoder2.ResolveString(1901944305), StringDecoder2.ResolveString(1901944305)),
        [StringDecoder2.ResolveString(1901944076)] = new TextPair(StringDecoder2.ResolveString(1901944083), StringDecoder2.ResolveString(1901944109)),
        [StringDecoder2.ResolveString(1901944114)] = new TextPair(StringDecoder2.ResolveString(1901944129), StringDecoder2.ResolveString(1901944129)),
        [StringDecoder2.ResolveString(1901944156)] = new TextPair(StringDecoder2.ResolveString(1901944163), StringDecoder2.ResolveString(1901944163)),
        [StringDecoder2.ResolveString(1901944179)] = new TextPair(StringDecoder2.ResolveString(1901937282), StringDecoder2.ResolveString(1901937282)),
        [StringDecoder2.ResolveString(1901937308)] = new TextPair(StringDecoder2.ResolveString(1901937315), StringDecoder2.ResolveString(1901937315)),
        [StringDecoder2.ResolveString(1901937341)] = new TextPair(StringDecoder2.ResolveString(1901937356), StringDecoder2.ResolveString(1901937356)),
        [StringDecoder2.ResolveString(1901937374)] = new TextPair(StringDecoder2.ResolveString(1901937389), StringDecoder2.ResolveString(1901937389)),
        [StringDecoder2.ResolveString(1901937407)] = new TextPair(StringDecoder2.ResolveString(1901937166), StringDecoder2.ResolveString(1901937199)),
        [StringDecoder2.ResolveString(1901937202)] = new TextPair(StringDecoder2.ResolveString(1901937217), StringDecoder2.ResolveString(1901937217)),
        [StringDecoder2.ResolveString(1901937235)] = new TextPair(StringDecoder2.ResolveString(1901937250), StringDecoder2.ResolveString(1901937547)),
        [StringDecoder2.ResolveString(1901937541)] = new TextPair(StringDecoder2.ResolveString(1901937556), StringDecoder2.ResolveString(1901937585)),
        [StringDecoder2.ResolveString(1901937602)] = new TextPair(StringDecoder2.ResolveString(1901937617), StringDecoder2.ResolveString(1901937638)),
        [StringDecoder2.ResolveString(1901937649)] = new TextPair(StringDecoder2.ResolveString(1901937408), StringDecoder2.ResolveString(1901937438)),
        [StringDecoder2.ResolveString(1901937451)] = new TextPair(StringDecoder2.ResolveString(1901937466), StringDecoder2.ResolveString(1901975745)),
        [StringDecoder2.ResolveString(1901937482)] = new TextPair(StringDecoder2.ResolveString(1901937497), StringDecoder2.ResolveString(1901937497)),
        [StringDecoder2.ResolveString(1901937515)] = new TextPair(StringDecoder2.ResolveString(1901937530), StringDecoder2.ResolveString(1901937530)),
        [StringDecoder2.ResolveString(1901936779)] = new TextPair(StringDecoder2.ResolveString(1901936794), StringDecoder2.ResolveString(1901936794)),
        [StringDecoder2.ResolveString(1901936809)] = new TextPair(StringDecoder2.ResolveString(1901936824), StringDecoder2.ResolveString(1901936845)),
        [StringDecoder2.ResolveString(1901936857)] = new TextPair(StringDecoder2.ResolveString(1901936872), StringDecoder2.ResolveString(1901936651)),
        [StringDecoder2.ResolveString(1901936664)] = new TextPair(StringDecoder2.ResolveString(1901936687), StringDecoder2.ResolveString(1901936687)),
        [StringDecoder2.ResolveString(1901936697)] = new TextPair(StringDecoder2.ResolveString(1901936712), StringDecoder2.ResolveString(1901936712)),
        [StringDecoder2.ResolveString(1901936708)] = new TextPair(StringDecoder2.ResolveString(1901936747), StringDecoder2.ResolveString(1901936747)),
        [StringDecoder2.ResolveString(1901936743)] = new TextPair(StringDecoder2.ResolveString(1901936758), StringDecoder2.ResolveString(1901936758)),
        [StringDecoder2.ResolveString(1901937031)] = new TextPair(StringDecoder2.ResolveString(1901937046), StringDecoder2.ResolveString(1901937046)),
        [StringDecoder2.ResolveString(1901937059)] = new TextPair(StringDecoder2.ResolveString(1901937074), StringDecoder2.ResolveString(1901937074)),
        [StringDecoder2.ResolveString(1901937088)] = new TextPair(StringDecoder2.ResolveString(1901958350), StringDecoder2.ResolveString(1901975984)),
        [StringDecoder2.ResolveString(1901976142)] = new TextPair(StringDecoder2.ResolveString(1901937109), StringDecoder2.ResolveString(1901937125)),
        [StringDecoder2.ResolveString(1901975455)] = new TextPair(StringDecoder2.ResolveString(1901936906), StringDecoder2.ResolveString(1901937005)),
        [StringDecoder2.ResolveString(1901969788)] = new TextPair(StringDecoder2.ResolveString(1901938324), StringDecoder2.ResolveString(1901938379)),
        [StringDecoder2.ResolveString(1901971103)] = new TextPair(StringDecoder2.ResolveString(1901938392), StringDecoder2.ResolveString(1901938189)),
        [StringDecoder2.ResolveString(1901971109)] = new TextPair(StringDecoder2.ResolveString(1901938197), StringDecoder2.ResolveString(1901938254)),
        [StringDecoder2.ResolveString(1901971137)] = new TextPair(StringDecoder2.ResolveString(1901938258), StringDecoder2.ResolveString(1901938585)),
        [StringDecoder2.ResolveString(1901971156)] = new TextPair(StringDecoder2.ResolveString(1901938623), StringDecoder2.ResolveString(1901938654)),
        [StringDecoder2.ResolveString(1901971199)] = new TextPair(StringDecoder2.ResolveString(1901938657), StringDecoder2.ResolveString(1901938462)),
        [StringDecoder2.ResolveString(1901970948)] = new TextPair(StringDecoder2.ResolveString(1901938488), StringDecoder2.ResolveString(1901938539)),
        [StringDecoder2.ResolveString(1901970978)] = new TextPair(StringDecoder2.ResolveString(1901938544), StringDecoder2.ResolveString(1901937855)),
        [StringDecoder2.ResolveString(1901971023)] = new TextPair(StringDecoder2.ResolveString(1901937863), StringDecoder2.ResolveString(1901937900)),
        [StringDecoder2.ResolveString(1901971029)] = new TextPair(StringDecoder2.ResolveString(1901937916), StringDecoder2.ResolveString(1901937685)),
        [StringDecoder2.ResolveString(1901971056)] = new TextPair(StringDecoder2.ResolveString(1901937722), StringDecoder2.ResolveString(1901937745)),
        [StringDecoder2.ResolveString(1901971352)] = new TextPair(StringDecoder2.ResolveString(1901937765), StringDecoder2.ResolveString(1901938068)),
        [StringDecoder2.ResolveString(1901971367)] = new TextPair(StringDecoder2.ResolveString(1901938098), StringDecoder2.ResolveString(1901938175)),
        [StringDecoder2.ResolveString(1901971393)] = new TextPair(StringDecoder2.ResolveString(1901937951), StringDecoder2.ResolveString(1901937998)),
        [StringDecoder2.ResolveString(1901971436)] = new TextPair(StringDecoder2.ResolveString(1901938027), StringDecoder2.ResolveString(1901939340)),
        [StringDecoder2.ResolveString(1901975551)] = new TextPair(StringDecoder2.ResolveString(1901939348), StringDecoder2.ResolveString(1901939401)),
        [StringDecoder2.ResolveString(1901958083)] = new TextPair(StringDecoder2.ResolveString(1901938324), StringDecoder2.ResolveString(1901938379)),
        [StringDecoder2.ResolveString(1901975010)] = new TextPair(StringDecoder2.ResolveString(1901939420), StringDecoder2.ResolveString(1901939203)),
        [StringDecoder2.ResolveString(1901974981)] = new TextPair(StringDecoder2.ResolveString(1901939247), StringDecoder2.ResolveString(1901939306)),
        [StringDecoder2.ResolveString(1901975104)] = new TextPair(StringDecoder2.ResolveString(1901939605), StringDecoder2.ResolveString(1901939710)),
        [StringDecoder2.ResolveString(1901957768)] = new TextPair(StringDecoder2.ResolveString(1901939473), StringDecoder2.ResolveString(1901938916)),
        [StringDecoder2.ResolveString(1901957779)] = new TextPair(StringDecoder2.ResolveString(1901938810), StringDecoder2.ResolveString(1901939051)),
        [StringDecoder2.ResolveString(1901957796)] = new TextPair(StringDecoder2.ResolveString(1901940435), StringDecoder2.ResolveString(1901940346)),
        [StringDecoder2.ResolveString(1901964641)] = new TextPair(StringDecoder2.ResolveString(1901940673), StringDecoder2.ResolveString(1901939870)),
        [StringDecoder2.ResolveString(1901961664)] = new TextPair(StringDecoder2.ResolveString(1901939958), StringDecoder2.ResolveString(1901939761)),
        [StringDecoder2.ResolveString(1901961707)] = new TextPair(StringDecoder2.ResolveString(1901939797), StringDecoder2.ResolveString(1901940124)),
        [StringDecoder2.ResolveString(1901961727)] = new TextPair(StringDecoder2.ResolveString(1901940146), StringDecoder2.ResolveString(1901940217)),
        [StringDecoder2.ResolveString(1901961475)] = new TextPair(StringDecoder2.ResolveString(1901939999), StringDecoder2.ResolveString(1901940038)),
        [StringDecoder2.ResolveString(1901957377)] = new TextPair(StringDecoder2.ResolveString(1901940068), StringDecoder2.ResolveString(1901933077)),
        [StringDecoder2.ResolveString(1901974821)] = new TextPair(StringDecoder2.ResolveString(1901933176), StringDecoder2.ResolveString(1901933321)),
        [StringDecoder2.ResolveString(1901962480)] = new TextPair(StringDecoder2.ResolveString(1901969381), StringDecoder2.ResolveString(1901933380)),
        [StringDecoder2.ResolveString(1901963975)] = new TextPair(StringDecoder2.ResolveString(1901967216), StringDecoder2.ResolveString(1901933421)),
        [StringDecoder2.ResolveString(1901962268)] = new TextPair(StringDecoder2.ResolveString(1901969191), StringDecoder2.ResolveString(1901933437)),
        [StringDecoder2.ResolveString(1901963951)] = new TextPair(StringDecoder2.ResolveString(1901969011), StringDecoder2.ResolveString(1901932746)),
        [StringDecoder2.ResolveString(1901963915)] = new TextPair(StringDecoder2.ResolveString(1901972068), StringDecoder2.ResolveString(1901932544)),
        [StringDecoder2.ResolveString(1901963935)] = new TextPair(StringDecoder2.ResolveString(1901972445), StringDecoder2.ResolveString(1901932560)),
        [StringDecoder2.ResolveString(1901963355)] = new TextPair(StringDecoder2.ResolveString(1901967402), StringDecoder2.ResolveString(1901932588)),
        [StringDecoder2.ResolveString(1901963314)] = new TextPair(StringDecoder2.ResolveString(1901932595), StringDecoder2.ResolveString(1901967384)),
        [StringDecoder2.ResolveString(1901964003)] = new TextPair(StringDecoder2.ResolveString(1901966347), StringDecoder2.ResolveString(1901932634)),
        [StringDecoder2.ResolveString(1901964016)] = new TextPair(StringDecoder2.ResolveString(1901972473), StringDecoder2.ResolveString(1901932628)),
        [StringDecoder2.ResolveString(1901963800)] = new TextPair(StringDecoder2.ResolveString(1901972340), StringDecoder2.ResolveString(1901933011)),
        [StringDecoder2.ResolveString(1901963809)] = new TextPair(StringDecoder2.ResolveString(1901971634), StringDecoder2.ResolveString(1901933029)),
        [StringDecoder2.ResolveString(1901963855)] = new TextPair(StringDecoder2.ResolveString(1901971705), StringDecoder2.ResolveString(1901932813)),
        [StringDecoder2.ResolveString(1901963858)] = new TextPair(StringDecoder2.ResolveString(1901971492), StringDecoder2.ResolveString(1901932822)),
        [StringDecoder2.ResolveString(1901963897)] = new TextPair(StringDecoder2.ResolveString(1901971552), StringDecoder2.ResolveString(1901932839)),
        [StringDecoder2.ResolveString(1901964184)] = new TextPair(StringDecoder2.ResolveString(1901971910), StringDecoder2.ResolveString(1901932877)),
        [StringDecoder2.ResolveString(1901964216)] = new TextPair(StringDecoder2.ResolveString(1901973023), StringDecoder2.ResolveString(1901934321)),
        [StringDecoder2.ResolveString(1901964228)] = new TextPair(StringDecoder2.ResolveString(1901973094), StringDecoder2.ResolveString(1901934121)),
        [StringDecoder2.ResolveString(1901964261)] = new TextPair(StringDecoder2.ResolveString(1901973428), StringDecoder2.ResolveString(1901934159)),
        [StringDecoder2.ResolveString(1901964034)] = new TextPair(StringDecoder2.ResolveString(1901972672), StringDecoder2.ResolveString(1901934380)),
        [StringDecoder2.ResolveString(1901964078)] = new TextPair(StringDecoder2.ResolveString(1901972511), StringDecoder2.ResolveString(1901934414)),
        [StringDecoder2.ResolveString(1901964085)] = new TextPair(StringDecoder2.ResolveString(1901972776), StringDecoder2.ResolveString(1901933749)),
        [StringDecoder2.ResolveString(1901964119)] = new TextPair(StringDecoder2.ResolveString(1901965910), StringDecoder2.ResolveString(1901933687)),
        [StringDecoder2.ResolveString(1901970297)] = new TextPair(StringDecoder2.ResolveString(1901966123), StringDecoder2.ResolveString(1901934066)),
        [StringDecoder2.ResolveString(1901964147)] = new TextPair(StringDecoder2.ResolveString(1901966181), StringDecoder2.ResolveString(1901933848)),
        [StringDecoder2.ResolveString(1901963397)] = new TextPair(StringDecoder2.ResolveString(1901965487), StringDecoder2.ResolveString(1901933862)),
        [StringDecoder2.ResolveString(1901963427)] = new TextPair(StringDecoder2.ResolveString(1901965522), StringDecoder2.ResolveString(1901933896)),
        [StringDecoder2.ResolveString(1901963444)] = new TextPair(StringDecoder2.ResolveString(1901965340), StringDecoder2.ResolveString(1901933935)),
        [StringDecoder2.ResolveString(1901963478)] = new TextPair(StringDecoder2.ResolveString(1901965718), StringDecoder2.ResolveString(1901935236)),
        [StringDecoder2.ResolveString(1901963512)] = new TextPair(StringDecoder2.ResolveString(1901965600), StringDecoder2.ResolveString(1901935117)),
        [StringDecoder2.ResolveString(1901963266)] = new TextPair(StringDecoder2.ResolveString(1901966865), StringDecoder2.ResolveString(1901935528)),
        [StringDecoder2.ResolveString(1901963284)] = new TextPair(StringDecoder2.ResolveString(1901967258), StringDecoder2.ResolveString(1901935573)),
        [StringDecoder2.ResolveString(1901935415)] = new TextPair(StringDecoder2.ResolveString(1901935448), StringDecoder2.ResolveString(1901935475)),
        [StringDecoder2.ResolveString(1901934726)] = new TextPair(StringDecoder2.ResolveString(1901934766), StringDecoder2.ResolveString(1901934795)),
        [StringDecoder2.ResolveString(1901934808)] = new TextPair(StringDecoder2.ResolveString(1901934817), StringDecoder2.ResolveString(1901934602)),
        [StringDecoder2.ResolveString(1901934622)] = new TextPair(StringDecoder2.ResolveString(1901941825), StringDecoder2.ResolveString(1901941880)),
        [StringDecoder2.ResolveString(1901934655)] = new TextPair(StringDecoder2.ResolveString(1901934663), StringDecoder2.ResolveString(1901935032)),
        [StringDecoder2.ResolveString(1901935079)] = new TextPair(StringDecoder2.ResolveString(1901934848), StringDecoder2.ResolveString(1901936357)),
        [StringDecoder2.ResolveString(1901936213)] = new TextPair(StringDecoder2.ResolveString(1901936906), StringDecoder2.ResolveString(1901937005)),
        [StringDecoder2.ResolveString(1901936253)] = new TextPair(StringDecoder2.ResolveString(1901936517), StringDecoder2.ResolveString(1901936630)),
        [StringDecoder2.ResolveString(1901936440)] = new TextPair(StringDecoder2.ResolveString(1901936449), StringDecoder2.ResolveString(1901935788)),
        [StringDecoder2.ResolveString(1901935832)] = new TextPair(StringDecoder2.ResolveString(1901935847), StringDecoder2.ResolveString(1901935692)),
        [StringDecoder2.ResolveString(1901935728)] = new TextPair(StringDecoder2.ResolveString(1901936031), StringDecoder2.ResolveString(1901936076)),
        [StringDecoder2.ResolveString(1901936101)] = new TextPair(StringDecoder2.ResolveString(1901935872), StringDecoder2.ResolveString(1901935925)),
        [StringDecoder2.ResolveString(1901935958)] = new TextPair(StringDecoder2.ResolveString(1901938027), StringDecoder2.ResolveString(1901939340)),
        [StringDecoder2.ResolveString(1901935985)] = new TextPair(StringDecoder2.ResolveString(1901929092), StringDecoder2.ResolveString(1901929183)),
        [StringDecoder2.ResolveString(1901929203)] = new TextPair(StringDecoder2.ResolveString(1901928988), StringDecoder2.ResolveString(1901929071)),
        [StringDecoder2.ResolveString(1901929359)] = new TextPair(StringDecoder2.ResolveString(1901929384), StringDecoder2.ResolveString(1901929343)),
        [StringDecoder2.ResolveString(1901928680)] = new TextPair(StringDecoder2.ResolveString(1901928459), StringDecoder2.ResolveString(1901928832)),
        [StringDecoder2.ResolveString(1901928900)] = new TextPair(StringDecoder2.ResolveString(1901941969), StringDecoder2.ResolveString(1901941806)),
        [StringDecoder2.ResolveString(1901928933)] = new TextPair(StringDecoder2.ResolveString(1901928705), StringDecoder2.ResolveString(1901930140)),
        [StringDecoder2.ResolveString(1901930202)] = new TextPair(StringDecoder2.ResolveString(1901930208), StringDecoder2.ResolveString(1901930416)),
        [StringDecoder2.ResolveString(1901930297)] = new TextPair(StringDecoder2.ResolveString(1901930335), StringDecoder2.ResolveString(1901929726)),
        [StringDecoder2.ResolveString(1901929553)] = new TextPair(StringDecoder2.ResolveString(1901929598), StringDecoder2.ResolveString(1901929973)),
        [StringDecoder2.ResolveString(1901929817)] = new TextPair(StringDecoder2.ResolveString(1901929850), StringDecoder2.ResolveString(1901931213)),
        [StringDecoder2.ResolveString(1901931251)] = new TextPair(StringDecoder2.ResolveString(1901931034), StringDecoder2.ResolveString(1901931075)),
        [StringDecoder2.ResolveString(1901931105)] = new TextPair(StringDecoder2.ResolveString(1901931402), StringDecoder2.ResolveString(1901931441)),
        [StringDecoder2.ResolveString(1901931479)] = new TextPair(StringDecoder2.ResolveString(1901931511), StringDecoder2.ResolveString(1901957827)),
        [StringDecoder2.ResolveString(1901931330)] = new TextPair(StringDecoder2.ResolveString(1901940068), StringDecoder2.ResolveString(1901933077)),
        [StringDecoder2.ResolveString(1901931373)] = new TextPair(StringDecoder2.ResolveString(1901933176), StringDecoder2.ResolveString(1901933321)),
        [StringDecoder2.ResolveString(1901931383)] = new TextPair(StringDecoder2.ResolveString(1901930651), StringDecoder2.ResolveString(1901930714)),
        [StringDecoder2.ResolveString(1901959078)] = new TextPair(StringDecoder2.ResolveString(1901930746), StringDecoder2.ResolveString(1901930513)),
        [StringDecoder2.ResolveString(1901959128)] = new TextPair(StringDecoder2.ResolveString(1901930532), StringDecoder2.ResolveString(1901930573)),
        [StringDecoder2.ResolveString(1901959163)] = new TextPair(StringDecoder2.ResolveString(1901930582), StringDecoder2.ResolveString(1901930619)),
        [StringDecoder2.ResolveString(1901958920)] = new TextPair(StringDecoder2.ResolveString(1901930609), StringDecoder2.ResolveString(1901930881)),
        [StringDecoder2.ResolveString(1901958940)] = new TextPair(StringDecoder2.ResolveString(1901930910), StringDecoder2.ResolveString(1901930913)),
        [StringDecoder2.ResolveString(1901958970)] = new TextPair(StringDecoder2.ResolveString(1901961177), StringDecoder2.ResolveString(1901930928)),
        [StringDecoder2.ResolveString(1901958990)] = new TextPair(StringDecoder2.ResolveString(1901930956), StringDecoder2.ResolveString(1901930973)),
        [StringDecoder2.ResolveString(1901959067)] = new TextPair(StringDecoder2.ResolveString(1901930986), StringDecoder2.ResolveString(1901930777)),
        [StringDecoder2.ResolveString(1901958771)] = new TextPair(StringDecoder2.ResolveString(1901930791), StringDecoder2.ResolveString(1901930842)),
        [StringDecoder2.ResolveString(1901959030)] = new TextPair(StringDecoder2.ResolveString(1901930859), StringDecoder2.ResolveString(1901930870)),
        [StringDecoder2.ResolveString(1901954103)] = new TextPair(StringDecoder2.ResolveString(1901932165), StringDecoder2.ResolveString(1901932228)),
        [StringDecoder2.ResolveString(1901954154)] = new TextPair(StringDecoder2.ResolveString(1901932285), StringDecoder2.ResolveString(1901932122)),
        [StringDecoder2.ResolveString(1901954160)] = new TextPair(StringDecoder2.ResolveString(1901932426), StringDecoder2.ResolveString(1901932434)),
        [StringDecoder2.ResolveString(1901954455)] = new TextPair(StringDecoder2.ResolveString(1901932479), StringDecoder2.ResolveString(1901932316)),
        [StringDecoder2.ResolveString(1901954487)] = new TextPair(StringDecoder2.ResolveString(1901932379), StringDecoder2.ResolveString(1901931726)),
        [StringDecoder2.ResolveString(1901954333)] = new TextPair(StringDecoder2.ResolveString(1901931530), StringDecoder2.ResolveString(1901931929)),
        [StringDecoder2.ResolveString(1901954354)] = new TextPair(StringDecoder2.ResolveString(1901931991), StringDecoder2.ResolveString(1901931808)),
        [StringDecoder2.ResolveString(1901954535)] = new TextPair(StringDecoder2.ResolveString(1901931862), StringDecoder2.ResolveString(1901931873)),
        [StringDecoder2.ResolveString(1901954319)] = new TextPair(StringDecoder2.ResolveString(1901931900), StringDecoder2.ResolveString(1901925007)),
        [StringDecoder2.ResolveString(1901969966)] = new TextPair(StringDecoder2.ResolveString(1901924996), StringDecoder2.ResolveString(1901925061)),
        [StringDecoder2.ResolveString(1901969974)] = new TextPair(StringDecoder2.ResolveString(1901925118), StringDecoder2.ResolveString(1901924901)),
        [StringDecoder2.ResolveString(1901970002)] = new TextPair(StringDecoder2.ResolveString(1901924928), StringDecoder2.ResolveString(1901925251)),
        [StringDecoder2.ResolveString(1901970032)] = new TextPair(StringDecoder2.ResolveString(1901925287), StringDecoder2.ResolveString(1901925334)),
        [StringDecoder2.ResolveString(1901970327)] = new TextPair(StringDecoder2.ResolveString(1901925367), StringDecoder2.ResolveString(1901925152)),
        [StringDecoder2.ResolveString(1901970366)] = new TextPair(StringDecoder2.ResolveString(1901925198), StringDecoder2.ResolveString(1901924491)),
        [StringDecoder2.ResolveString(1901970368)] = new TextPair(StringDecoder2.ResolveString(1901924521), StringDecoder2.ResolveString(1901924574)),
        [StringDecoder2.ResolveString(1901970408)] = new TextPair(StringDecoder2.ResolveString(1901924605), StringDecoder2.ResolveString(1901924372)),
        [StringDecoder2.ResolveString(1901970417)] = new TextPair(StringDecoder2.ResolveString(1901924407), StringDecoder2.ResolveString(1901924736)),
        [StringDecoder2.ResolveString(1901969579)] = new TextPair(StringDecoder2.ResolveString(1901924787), StringDecoder2.ResolveString(1901924812)),
        [StringDecoder2.ResolveString(1901976664)] = new TextPair(StringDecoder2.ResolveString(1901924825), StringDecoder2.ResolveString(1901924852)),
        [StringDecoder2.ResolveString(1901976697)] = new TextPair(StringDecoder2.ResolveString(1901924647), StringDecoder2.ResolveString(1901924694)),
        [StringDecoder2.ResolveString(1901976982)] = new TextPair(StringDecoder2.ResolveString(1901926021), StringDecoder2.ResolveString(1901926060)),
        [StringDecoder2.ResolveString(1901976972)] = new TextPair(StringDecoder2.ResolveString(1901926069), StringDecoder2.ResolveString(1901926096)),
        [StringDecoder2.ResolveString(1901977016)] = new TextPair(StringDecoder2.ResolveString(1901926141), StringDecoder2.ResolveString(1901925903)),
        [StringDecoder2.ResolveString(1901977024)] = new TextPair(StringDecoder2.ResolveString(1901925918), StringDecoder2.ResolveString(1901925933)),
        [StringDecoder2.ResolveString(1901977064)] = new TextPair(StringDecoder2.ResolveString(1901925944), StringDecoder2.ResolveString(1901925967)),
        [StringDecoder2.ResolveString(1901959895)] = new TextPair(StringDecoder2.ResolveString(1901925977), StringDecoder2.ResolveString(1901926002)),
        [StringDecoder2.ResolveString(1901959933)] = new TextPair(StringDecoder2.ResolveString(1901926279), StringDecoder2.ResolveString(1901926326)),
        [StringDecoder2.ResolveString(1901959704)] = new TextPair(StringDecoder2.ResolveString(1901926364), StringDecoder2.ResolveString(1901926387)),
        [StringDecoder2.ResolveString(1901960074)] = new TextPair(StringDecoder2.ResolveString(1901958350), StringDecoder2.ResolveString(1901975984))
    };

    /// <summary>
    /// Lấy text theo ngôn ngữ hiện tại
    /// </summary>
    public static string GetText(string key)
    {
        // TryGetValue does the lookup in one pass. A null key throws ArgumentNullException here,
        // before any region check, because Dictionary rejects null keys.
        if (!_translations.TryGetValue(key, out var translated))
        {
            // Echoing the key means an unknown entry still shows readable text instead of nothing;
            // callers that must tell a miss from a hit use TryGetText instead.
            return key; // Trả về key gốc nếu không tìm thấy
        }
        // The region is checked only after a hit, so misses never touch AppSettings, and it is
        // evaluated on each call rather than cached.
        if (!UsePrimaryText())
        {
            // Reached only when the configured home region equals, ignoring case, the single
            // resolved value that UsePrimaryText compares against.
            return translated.FallbackText;
        }
        // Any other region, a missing settings instance, a null region or an exception while
        // reading the region all lead here.
        return translated.PrimaryText;
    }

    /// <summary>
    /// Lấy text, trả về null nếu không tìm thấy
    /// </summary>
    public static string TryGetText(string key)
    {
        // Same lookup as GetText, except that a miss yields null; a null key still throws here
        // instead of returning null.
        if (!_translations.TryGetValue(key, out var translated))
        {
            // Null marks the miss so the caller can pick its own default. If an entry's text
            // itself resolved to null, the result would look the same as a miss.
            return null;
        }
        // Region selection is identical to GetText, so for a key that exists both methods always
        // return the same string.
        if (!UsePrimaryText())
        {
            return translated.FallbackText;
        }
        return translated.PrimaryText;
    }

    /// <summary>
    /// Lấy text với format arguments
    /// </summary>
    public static string GetFormattedText(string key, object[] args)
    {
        // The try covers both the lookup and the formatting. A miss formats the key itself, so a
        // key containing braces can fail here too.
        try
        {
            // The chosen text serves as a composite format string. With text "{0} of {1}" and args
            // {3, 5} the result is "3 of 5"; extra args are ignored. Too few args or unbalanced
            // braces throw FormatException, and a null args array throws ArgumentNullException.
            // args is a plain array, not params, so callers must build it.
            return string.Format(GetText(key), args);
        }
        catch
        {
            // The bare catch swallows every exception and returns the text with its placeholders
            // unfilled. GetText runs a second time, so the region is read again. A null key throws
            // again from here, outside the try, and reaches the caller.
            return GetText(key);
        }
    }

    /// <summary>
    /// True selects PrimaryText. It returns false only when the home region matches one fixed
    /// resolved value, and it is called on every successful lookup.
    /// </summary>
    private static bool UsePrimaryText()
    {
        try
        {
            // The null-conditional stops at a null settings instance. The coalesce then
            // substitutes a resolved default for a null instance or a null region, so region is
            // never null on the next line.
            var region = AppSettings.GetInstance()?.GetHomeRegion() ?? StringDecoder2.ResolveString(1901978713);
            // Ignoring case lets stored regions that differ only in casing still match. Any other
            // difference, such as surrounding whitespace, counts as a different region and gives
            // primary text.
            return !region.Equals(StringDecoder2.ResolveString(1901961596), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure while reading settings falls back to primary text, so a lookup never
            // throws because of the region.
            return true;
        }
    }

    /// <summary>
    /// A value type stored by value in the dictionary: TryGetValue hands back a copy, and the
    /// readonly fields keep both texts fixed after construction.
    /// </summary>
    private struct TextPair
    {
        /// <summary>
        /// Returned when UsePrimaryText is true, which covers every region except the one compared
        /// against, and also any settings error.
        /// </summary>
        public readonly string PrimaryText;
        /// <summary>
        /// Returned only when the home region matches; for some entries it is resolved from the
        /// same id as PrimaryText and so has the same text.
        /// </summary>
        public readonly string FallbackText;

        /// <summary>
        /// Both values are stored as given, with no null or empty check, so whatever ResolveString
        /// produced is what the lookups return.
        /// </summary>
        public TextPair(string primaryText, string fallbackText)
        {
            PrimaryText = primaryText;
            FallbackText = fallbackText;
        }
    }
}
