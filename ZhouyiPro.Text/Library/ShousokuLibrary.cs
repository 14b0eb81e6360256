/*
 * Holds a fixed, in-memory set of twelve reading entries, one for each period of the seasonal
 * hexagram cycle. BuildEntries creates the list once, when the static field is initialized.
 * Entries exposes that list in cycle order, and Find picks one entry by its zero-based position.
 * The list lives for the whole process and nothing in the class changes it. The class needs no
 * setup or call order; the first use of any member triggers the build.
 */
namespace ZhouyiPro.Text.Library;

/// <summary>
/// Static, so every caller shares the single list built below. There is no instance state to create
/// or dispose.
/// </summary>
public static class ShousokuLibrary
{
    /// <summary>
    /// Runs BuildEntries once, during type initialization, before any member can read it. The List
    /// is kept behind IReadOnlyList, so callers of the members below get an interface with no add
    /// or remove methods.
    /// </summary>
    private static readonly IReadOnlyList<PremiumReadingEntry> All = BuildEntries();
    /// <summary>
    /// Returns the same list instance on every call, without copying or rebuilding it. The order
    /// matches the keys: position i holds the entry whose Key is i written as digits. So Entries[0]
    /// is the winter-solstice entry, and Entries[11] closes the cycle. Anything that depends on
    /// index lookup relies on this order staying aligned with the keys.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries => All;

    /// <summary>
    /// Looks up an entry by its zero-based cycle position. The position number shown in each title
    /// is one higher, so Find(0) returns the entry titled as the first period, and Find(11) returns
    /// the twelfth. Any index outside 0 to 11, such as -1 or 12, matches no key, and the method
    /// returns null instead of throwing. Callers must handle that null.
    /// </summary>
    public static PremiumReadingEntry? Find(int sequenceIndex)
    {
        // Turns the integer into a string and compares it with each Key, because the keys are
        // stored as text. The scan is linear, but with twelve entries the cost is trivial. Every
        // key is unique, so FirstOrDefault can only ever match one entry. For example, Find(10)
        // builds "10" and matches only the entry with that key, the eleventh-period reading. It
        // does not match "1" or "0", because string equality is exact and not a prefix test.
        return All.FirstOrDefault(e => e.Key == sequenceIndex.ToString());
    }

    /// <summary>
    /// Builds the twelve entries in cycle order, with keys "0" through "11". Each entry is made of
    /// the same group label, its key, a title naming the period number, hexagram and season, and an
    /// advice body. The body is one long string joined from sentence pieces with +. Because every
    /// piece is a literal, the compiler can join them at compile time. To add or reorder entries,
    /// keep each key equal to its list position and keep the keys unique. Otherwise Find and index
    /// access through Entries would return different entries for the same number.
    /// </summary>
    private static List<PremiumReadingEntry> BuildEntries() => new()
    {
        new PremiumReadingEntry("十二消息卦深読み", "0",
            "十二消息卦 第1期：地雷復（冬至・11月）の深読み",
            "十二消息卦の第1期は、冬至の頃にあたる地雷復です。" +
                      "陰が極まった中に、陽がただ一本だけ兆す局面で、一陽来復と呼ばれる回復の始まりを示します。" +
                      "この時期に立てた卦を読むときは、まだ小さな兆しの段階だと受け止めることが大切です。" +
                      "目に見える成果を急がず、静かに力を蓄える姿勢が合っています。" +
                      "基本に立ち返り、小さく始めることが、この期らしい進め方です。" +
                      "地雷復の陽爻はわずか一本ですが、これから伸びていく力を内に秘めています。" +
                      "焦って先を急ぐより、今できる小さな一歩を丁寧に積み重ねることが、後の実りにつながります。" +
                      "冬至という季節の節目そのものが、始まりを見つめ直す良い機会になります。" +
                      "年運・月運でこの期にあたる月をご覧になる際は、" +
                      "大きな決断より、次に向けた仕込みの月として位置づけると流れに合いやすくなります。" +
                      "十二消息卦はあくまで一年を巡る季節の枠組みであり、この期だけで吉凶が決まるものではありません。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "1",
            "十二消息卦 第2期：地沢臨（大寒・12月）の深読み",
            "第2期は、大寒の頃にあたる地沢臨です。" +
                      "陽が二本まで伸び、力が着実に育ち始める局面を示します。" +
                      "この時期の卦は、動き出す前の準備が整いつつある段階として読むとよいでしょう。" +
                      "まだ本格的な勢いには至っていないため、周囲を巻き込みながら足場を固める時期です。" +
                      "地沢臨は、上から下へ働きかける「臨む」という文字が示す通り、積極的に関わっていく姿勢が力になります。" +
                      "大寒という一年で最も冷える時期にあって、内側では次の芽吹きへ向けた力が静かに蓄えられています。" +
                      "この期に立てた卦は、慌てず着実に準備を進めることを後押ししていると受け止めてください。" +
                      "年運・月運でこの期にあたる月を見るときは、種をまく時期として、" +
                      "目立たない準備や根回しに時間を使うと後が楽になります。" +
                      "消長の位置はあくまで季節の目安であり、" +
                      "この一期だけで一年全体の運勢が定まるわけではない点も、あわせて心に留めておいてください。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "2",
            "十二消息卦 第3期：地天泰（雨水・1月）の深読み",
            "第3期は、雨水の頃にあたる地天泰です。" +
                      "陰陽が三本ずつ釣り合い、天地の気が最も通じ合う調和の局面を示します。" +
                      "十二消息卦の中でも特に流れの良い時期とされ、この期に立てた卦は物事が動きやすい追い風の中にあると読むことができます。" +
                      "ただし安泰は永遠には続かず、この先やがて陽が優勢へ傾いていくこともあわせて意識しておくとよいでしょう。" +
                      "雪解けが始まる雨水の頃らしく、滞っていたものが少しずつ動き出す気配があります。" +
                      "良い流れにあるときほど、次の変化への備えを怠らない姿勢が、この期らしい賢さになります。" +
                      "年運・月運でこの期にあたる月を読むときは、順調さに油断せず、感謝と確認を欠かさない一月として過ごすとよいでしょう。" +
                      "この一期の巡りだけをもって、一年全体の吉凶を決めつけないようご注意ください。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "3",
            "十二消息卦 第4期：雷天大壮（春分・2月）の深読み",
            "第4期は、春分の頃にあたる雷天大壮です。" +
                      "陽が四本まで伸び、力の勢いが優勢に転じる局面を示します。" +
                      "この時期に立てた卦は、行動力や決断力が高まりやすい追い風の中にあると読めますが、力が強くなるほど使い方には注意が要ります。" +
                      "雷天大壮という卦名の通り、勢いに任せた強引な進め方は、かえって周囲との摩擦を生みかねません。" +
                      "昼と夜がちょうど等しくなる春分の頃らしく、力と慎重さのバランスを意識することが、この期を活かす鍵になります。" +
                      "礼を欠かさず、正しい使い方を心がける姿勢が、この期らしい前進を支えます。" +
                      "年運・月運でこの期にあたる月をご覧になる場合は、勢いに乗りやすい反面、周囲への配慮を一段と丁寧にする月として捉えてください。" +
                      "十二消息卦の位置づけは目安であり、断定的な吉凶判断の材料ではありません。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "4",
            "十二消息卦 第5期：沢天夬（穀雨・3月）の深読み",
            "第5期は、穀雨の頃にあたる沢天夬です。" +
                      "陽が五本まで伸び、決断や決着の局面が近づいていることを示します。" +
                      "この時期に立てた卦は、迷いを長引かせず、はっきりとした判断を下すべき場面にあると読むとよいでしょう。" +
                      "ただし、決断の勢いに任せて強い言葉や独断へ走ると、かえって危うさを招くとされます。" +
                      "穀物を潤す雨が降る穀雨の頃らしく、力を蓄えた末の実りが近づいている時期でもあります。" +
                      "身近なところから正しさを確かめながら、落ち着いて決断へ向かう姿勢が、この期を活かす道になります。" +
                      "年運・月運でこの期にあたる月を読むときは、先延ばしにしてきた案件へ区切りをつける月として意識するとよいでしょう。" +
                      "決着の吉凶を保証する読みではなく、あくまで判断を後押しする一つの視点として受け止めてください。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "5",
            "十二消息卦 第6期：乾為天（小満・4月）の深読み",
            "第6期は、小満の頃にあたる乾為天です。" +
                      "六爻すべてが陽となり、力が最大に高まる純陽の局面を示します。" +
                      "この時期に立てた卦は、創造力や主導力が最も発揮されやすい追い風の中にあると読めますが、同時に十二消息卦の折り返し地点でもあります。" +
                      "力が満ちきったところから、この先は少しずつ陰へと転じていく巡りが控えています。" +
                      "作物が満ちる少し手前を意味する小満の頃らしく、満ちる勢いを楽しみながらも、行き過ぎを戒める視点を持つことが、この期らしいバランスの取り方になります。" +
                      "周囲の声を取り入れる姿勢が、この力を長く活かす支えになります。" +
                      "年運・月運でこの期にあたる月を読むときは、力が一番出しやすい月として積極的に動きつつ、独りよがりにならない確認を忘れないことが肝心です。" +
                      "この位置づけだけで一年の運勢すべてが決まるわけではなく、以降の期の巡りとあわせてご覧いただくことをおすすめします。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "6",
            "十二消息卦 第7期：天風姤（夏至・5月）の深読み",
            "第7期は、夏至の頃にあたる天風姤です。" +
                      "陽が極まった直後に一陰が生まれ、流れが転換し始める局面を示します。" +
                      "この時期に立てた卦は、これまでとは違う予期しない出会いや変化の兆しが訪れやすい時期として読むとよいでしょう。" +
                      "天風姤という卦名の通り、思いがけない接点が生まれやすい反面、その勢いの強さに軽々しく飛びつかない慎重さも必要です。" +
                      "一年で最も昼が長い夏至を境に、この先は陰の気が少しずつ増えていく巡りへ入ります。" +
                      "条件をよく見極めながら、新しい流れを受け止める姿勢が、この期を活かす道になります。" +
                      "年運・月運でこの期にあたる月を読むときは、新しい人や話が近づきやすい月として、内容を落ち着いて見極める姿勢を持つとよいでしょう。" +
                      "良し悪しを断定するものではなく、注意を促す一つの目安です。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "7",
            "十二消息卦 第8期：天山遯（大暑・6月）の深読み",
            "第8期は、大暑の頃にあたる天山遯です。" +
                      "陰の力が徐々に増し、正面から争わず退く判断が求められる局面を示します。" +
                      "この時期に立てた卦は、無理に前進するより、距離を取って様子を見る方が身を守る時期として読むとよいでしょう。" +
                      "天山遯という卦名は、小人が勢いを増す時勢の中で君子が静かに身を引く姿を表すとされ、退くことにも道理があると説きます。" +
                      "一年で最も暑さが厳しい大暑の頃らしく、無理に動いて消耗するより、力を温存する判断が賢明です。" +
                      "焦らず時機を待つ姿勢が、この期を穏やかに過ごす支えになります。" +
                      "年運・月運でこの期にあたる月を読むときは、無理な新展開を避け、これまでの成果を守る月として過ごすと安定します。" +
                      "厳しさを示す時期ではありますが、悪い結末を保証するものでは決してありません。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "8",
            "十二消息卦 第9期：天地否（処暑・7月）の深読み",
            "第9期は、処暑の頃にあたる天地否です。" +
                      "陰陽三本ずつが向かい合いながらも気が通わず、流れが滞りやすい局面を示します。" +
                      "地天泰と対をなすこの卦は、通じにくさが強く出る時期として、この時期に立てた卦を読む際の目安になります。" +
                      "無理に物事を進めようとせず、守りを固めて時を待つ姿勢が、この期らしい過ごし方です。" +
                      "暑さの峠を越え始める処暑の頃らしく、表面的な停滞の奥では、次の変化に向けた準備が静かに進んでいます。" +
                      "閉塞感を感じるときほど、基本に立ち返って足元を整えることが、この先の巡りを支える備えになります。" +
                      "年運・月運でこの期にあたる月を読むときは、大きな決断を先送りし、地固めに徹する月として捉えると無理がありません。" +
                      "滞りを示す時期ではありますが、この先ずっと続くと決まっているわけではありません。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "9",
            "十二消息卦 第10期：風地観（秋分・8月）の深読み",
            "第10期は、秋分の頃にあたる風地観です。" +
                      "陰の力が優勢になり、動くよりも全体を見渡し見極める局面を示します。" +
                      "この時期に立てた卦は、性急な判断より、じっくりと状況を観察することが求められる時期として読むとよいでしょう。" +
                      "風地観という卦名の通り、風が地上をくまなく行き渡るように、広い視野で物事を見つめる姿勢が力になります。" +
                      "昼と夜がちょうど等しくなる秋分の頃らしく、これまでの歩みを静かに振り返るのに適した時期でもあります。" +
                      "誠実な姿を保つことが、周囲からの信頼を集める支えになります。" +
                      "年運・月運でこの期にあたる月を読むときは、新しい行動より現状の棚卸しに向く月として使うと効果的です。" +
                      "観察に適した時期という位置づけであり、この先の展開を確約するものではありません。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "10",
            "十二消息卦 第11期：山地剥（霜降・9月）の深読み",
            "第11期は、霜降の頃にあたる山地剥です。" +
                      "陽がわずか一本まで削られ、十二消息卦の中でも特に厳しい局面を示します。" +
                      "この時期に立てた卦は、無理に動かず、守りを固めて次の巡りを待つべき時期として読むとよいでしょう。" +
                      "山地剥という卦名は、山が地に崩れ付着する様子を表し、余分なものが削ぎ落とされていく厳しさを含みます。" +
                      "霜が降り始める霜降の頃らしく、表面的な厳しさの奥では、次の再生に向けた準備が静かに進んでいます。" +
                      "この先に控える一陽来復を見据え、小さな備えを積み重ねる姿勢が、この期を支えます。" +
                      "年運・月運でこの期にあたる月を読むときは、無理をせず、身の回りの整理に時間を割く月として過ごすことをおすすめします。" +
                      "厳しい局面を示す位置づけですが、次の巡りへの通過点として捉えてください。"
        ),
        new PremiumReadingEntry("十二消息卦深読み", "11",
            "十二消息卦 第12期：坤為地（小雪・10月）の深読み",
            "第12期は、小雪の頃にあたる坤為地です。" +
                      "六爻すべてが陰となり、十二消息卦の巡りが一周する静けさの極みを示します。" +
                      "この時期に立てた卦は、新しい動きを起こすより、これまでの歩みを受け止め、力を蓄えることにふさわしい時期として読むとよいでしょう。" +
                      "坤為地という卦名の通り、大地のように厚い徳で物事を受け止める姿勢が、この期らしい過ごし方になります。" +
                      "雪の便りが聞こえ始める小雪の頃らしく、静けさの中に、次の一陽来復へ向かう気配がすでに含まれています。" +
                      "先に立たず後に従う柔らかさが、この巡りを活かす鍵です。" +
                      "年運・月運でこの期にあたる月を読むときは、休息と振り返りに重きを置く月として過ごすと、次の巡りへ無理なくつながります。" +
                      "静けさは終わりではなく、次の一年の起点が内側で育っている段階と捉えてください。"
        ),
    };
}
