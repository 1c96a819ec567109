/*
 * Builds a fixed catalogue of browser-side JavaScript snippets for auditing web pages, each
 * wrapped in a library item with a name, description and category. GetBuiltInSnippets calls one
 * private factory per snippet and gathers the results into a new list. Each factory returns a
 * fresh item that holds a JavaScriptSnippetItem with the script source, its type (Extraction
 * snippets hand values to dalrotix.data, Action snippets change the page), its timing (BeforeLoad
 * or AfterLoad), a timeout and optional column names. The snippets share no C# state. In the page,
 * the early performance snippet stores its results on window.__dalrotixPerf for a later script to
 * read.
 */
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.JavaScriptSnippets;

/// <summary>
/// Holds no fields, so every call rebuilds the items from literals, and a caller that edits a
/// returned item does not change what later calls return.
/// </summary>
public static class JavaScriptSnippetLibrary
{
    /// <summary>
    /// Returns the built-in JavaScript snippets.
    /// </summary>
    public static List<JavaScriptSnippetLibraryItem> GetBuiltInSnippets()
    {
        // The list follows the category comments below, and items appear in the order they are
        // listed here. Adding a snippet means writing a factory and adding its call to this list,
        // because nothing else collects the factories.
        return new List<JavaScriptSnippetLibraryItem>
        {
            // Ecommerce
            GetProductPriceAndAvailability(),
            GetProductVariantsCount(),
            GetReviewAndRatingSummary(),
            GetOutOfStockLinkFinder(),

            // Content Quality
            GetMainContentWordCount(),
            GetReadingLevel(),
            GetContentToBoilerplateRatio(),
            GetHeadingHierarchyValidator(),

            // Technical SEO
            GetThirdPartyScripts(),
            GetCookieConsentDetection(),
            GetLazyLoadingAudit(),
            GetSocialMetaValidator(),

            // Page Interactions
            GetScrollToBottom(),
            GetAcceptCookieConsent(),
            GetTriggerMouseoverOnNavigation(),

            // SEO Metadata
            GetInternalLinkAnchorText(),
            GetResourceHintsAudit(),
            GetJsMemoryUsage(),

            // Pre-Load Actions
            GetBlockCookieConsentScripts(),
            GetCaptureEarlyPerformanceEntries(),
        };
    }

    /// <summary>
    /// Produces an Extraction snippet that returns a three-element array, price then currency then
    /// availability, in the same order as its ColumnNames.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetProductPriceAndAvailability()
    {
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Product Price & Availability",
            Description = "Extracts product pricing and stock status from JSON-LD Product schema, falling back to common ecommerce markup patterns. Works across Shopify, WooCommerce, Magento, and custom stores.",
            Category = "Ecommerce",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Product Price & Availability",
                Code = @"
// Try JSON-LD Product schema first (most reliable)
const scripts = document.querySelectorAll('script[type=""application/ld+json""]');
let price = '', currency = '', availability = '';

for (const script of scripts) {
    try {
        const data = JSON.parse(script.textContent);
        const items = Array.isArray(data) ? data : [data];
        for (const item of items) {
            const product = item['@type'] === 'Product' ? item :
                            item['@graph']?.find(g => g['@type'] === 'Product');
            if (product?.offers) {
                const offer = Array.isArray(product.offers) ? product.offers[0] : product.offers;
                price = offer.price || offer.lowPrice || '';
                currency = offer.priceCurrency || '';
                availability = (offer.availability || '').replace('https://schema.org/', '');
                break;
            }
        }
    } catch (e) { /* skip invalid JSON-LD */ }
}

// Fallback: common microdata/CSS patterns
if (!price) {
    const priceEl = document.querySelector('[itemprop=""price""]') ||
                    document.querySelector('.price .amount, .product-price, [data-price]');
    if (priceEl) {
        price = priceEl.getAttribute('content') || priceEl.textContent.trim();
    }
}

return dalrotix.data([price, currency, availability]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["Price", "Currency", "Availability"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet that returns one number rather than an array, which is why no
    /// ColumnNames are set.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetProductVariantsCount()
    {
        // Each matching select adds its option count and drops one when the first option has an
        // empty value, treating it as a placeholder. For example, options "", S, M and L give 3,
        // and two such selects give 6. The swatch selector count and the JSON-LD offers length are
        // tried only while the total is still 0. A single offer object, not an array, leaves the
        // count at 0.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Product Variants Count",
            Description = "Counts the number of product variants/options (sizes, colours, etc.) available on the page. Useful for identifying thin product pages vs rich ones.",
            Category = "Ecommerce",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Product Variants Count",
                Code = @"
// Check for variant selectors (common patterns across platforms)
const selects = document.querySelectorAll(
    'select[name*=""variant""], select[name*=""option""], select[name*=""size""], select[name*=""color""], select[name*=""colour""]'
);
let variantCount = 0;

for (const select of selects) {
    variantCount += select.options.length - (select.options[0]?.value === '' ? 1 : 0);
}

// Fallback: swatch buttons
if (variantCount === 0) {
    variantCount = document.querySelectorAll(
        '.swatch-option, .variant-option, [data-variant], .product-option__item'
    ).length;
}

// Fallback: JSON-LD variants
if (variantCount === 0) {
    const scripts = document.querySelectorAll('script[type=""application/ld+json""]');
    for (const script of scripts) {
        try {
            const data = JSON.parse(script.textContent);
            const items = Array.isArray(data) ? data : [data];
            for (const item of items) {
                const product = item['@type'] === 'Product' ? item :
                                item['@graph']?.find(g => g['@type'] === 'Product');
                if (product?.offers && Array.isArray(product.offers)) {
                    variantCount = product.offers.length;
                }
            }
        } catch (e) {}
    }
}

return dalrotix.data(variantCount);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning rating, review count and the source label
    /// ("JSON-LD", "Microdata" or empty) in ColumnNames order.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetReviewAndRatingSummary()
    {
        // For each JSON-LD item, the script takes the first @graph node that carries
        // aggregateRating, or the item itself when @graph is absent. reviewCount falls back to
        // ratingCount. Microdata is read only when no rating was found. There the count element
        // may be missing, in which case the rating is kept and the count stays empty.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Review & Rating Summary",
            Description = "Extracts aggregate rating and review count from JSON-LD or microdata. Useful for auditing which product/location pages have reviews and which don't.",
            Category = "Ecommerce",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Review & Rating Summary",
                Code = @"
let rating = '', reviewCount = '', source = '';

// JSON-LD
const scripts = document.querySelectorAll('script[type=""application/ld+json""]');
for (const script of scripts) {
    try {
        const data = JSON.parse(script.textContent);
        const items = Array.isArray(data) ? data : [data];
        for (const item of items) {
            const target = item['@graph']
                ? item['@graph'].find(g => g.aggregateRating)
                : (item.aggregateRating ? item : null);
            if (target?.aggregateRating) {
                rating = target.aggregateRating.ratingValue || '';
                reviewCount = target.aggregateRating.reviewCount ||
                              target.aggregateRating.ratingCount || '';
                source = 'JSON-LD';
                break;
            }
        }
    } catch (e) {}
}

// Microdata fallback
if (!rating) {
    const ratingEl = document.querySelector('[itemprop=""ratingValue""]');
    const countEl = document.querySelector('[itemprop=""reviewCount""], [itemprop=""ratingCount""]');
    if (ratingEl) {
        rating = ratingEl.getAttribute('content') || ratingEl.textContent.trim();
        reviewCount = countEl ? (countEl.getAttribute('content') || countEl.textContent.trim()) : '';
        source = 'Microdata';
    }
}

return dalrotix.data([rating, reviewCount, source]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["Rating", "ReviewCount", "RatingSource"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning the matched phrase exactly as the page wrote it,
    /// plus a Yes or No flag for whether a matching text node sits in the viewport.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetOutOfStockLinkFinder()
    {
        // The regex is case-insensitive, uses word boundaries and has no g flag, so calling test
        // repeatedly inside the tree walk carries no lastIndex state from one node to the next.
        // Only the first phrase in body text is reported. A node counts as visible when its
        // parent's rectangle starts above the bottom of the viewport and has non-zero height. The
        // walk stops at the first such node.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Out of Stock Link Finder",
            Description = "Detects whether a page displays \"out of stock\" or \"sold out\" messaging. Useful for finding pages that should be noindexed or redirected.",
            Category = "Ecommerce",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Out of Stock Link Finder",
                Code = @"
const body = document.body?.innerText || '';
const patterns = /\b(out of stock|sold out|currently unavailable|no longer available|discontinued)\b/i;
const match = body.match(patterns);

const outOfStockText = match ? match[0] : '';

// Check if it's visually prominent (not hidden in footer/terms)
let visible = 'No';
if (match) {
    const walker = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
        if (patterns.test(walker.currentNode.textContent)) {
            const el = walker.currentNode.parentElement;
            const rect = el?.getBoundingClientRect();
            if (rect && rect.top < window.innerHeight && rect.height > 0) {
                visible = 'Yes';
                break;
            }
        }
    }
}

return dalrotix.data([outOfStockText, visible]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["OutOfStockText", "OutOfStockVisible"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning the main-area word count and the whole-body word
    /// count.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetMainContentWordCount()
    {
        // querySelector with a selector list returns the first matching element in document order,
        // not the first selector in the list, so an article placed before main wins. Words are
        // runs of non-whitespace: "Hello  world\n foo" counts 3. When no main element exists, the
        // empty string splits to one empty piece, the filter removes it, and the count is 0.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Main Content Word Count",
            Description = "Counts words in the main content area only (excluding nav, header, footer, sidebar), compared to total page words. Identifies thin content pages.",
            Category = "Content Quality",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Main Content Word Count",
                Code = @"
// Try semantic main content selectors
const mainEl = document.querySelector('main, [role=""main""], article, .content, #content');
const mainText = mainEl ? mainEl.innerText : '';
const mainWords = mainText.trim().split(/\s+/).filter(w => w.length > 0).length;

const totalText = document.body?.innerText || '';
const totalWords = totalText.trim().split(/\s+/).filter(w => w.length > 0).length;

return dalrotix.data([mainWords, totalWords]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["MainContentWords", "TotalPageWords"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning the rounded Flesch Reading Ease score, the grade
    /// rounded to one decimal, and a difficulty label.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetReadingLevel()
    {
        // Text under 100 characters returns "Too short" before any counting. Sentences are pieces
        // split on runs of . ! or ?, and syllables come from vowel groups after common silent
        // endings are removed. Words of three letters or fewer count as 1. Example: 100 words, 5
        // sentences and 150 syllables give a Flesch score of 206.835 − 20.3 − 126.9 = 59.635,
        // which reports as 60 and is labelled "Fairly Difficult" because the label is chosen
        // before rounding. The grade is 7.8 + 17.7 − 15.59 = 9.91, reported as 9.9.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Reading Level",
            Description = "Calculates Flesch Reading Ease score and approximate grade level of main content. Useful for ensuring content matches target audience reading ability.",
            Category = "Content Quality",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Reading Level",
                Code = @"
const mainEl = document.querySelector('main, [role=""main""], article, .content, #content');
const text = (mainEl || document.body).innerText.trim();

if (!text || text.length < 100) {
    return dalrotix.data(['', '', 'Too short']);
}

// Count sentences, words, syllables
const sentences = text.split(/[.!?]+/).filter(s => s.trim().length > 0).length;
const words = text.split(/\s+/).filter(w => w.length > 0).length;

function countSyllables(word) {
    word = word.toLowerCase().replace(/[^a-z]/g, '');
    if (word.length <= 3) return 1;
    word = word.replace(/(?:[^laeiouy]es|ed|[^laeiouy]e)$/, '');
    word = word.replace(/^y/, '');
    const matches = word.match(/[aeiouy]{1,2}/g);
    return matches ? matches.length : 1;
}

let totalSyllables = 0;
text.split(/\s+/).forEach(w => { totalSyllables += countSyllables(w); });

if (sentences === 0 || words === 0) return dalrotix.data(['', '', 'No content']);

const flesch = 206.835 - 1.015 * (words / sentences) - 84.6 * (totalSyllables / words);
const grade = 0.39 * (words / sentences) + 11.8 * (totalSyllables / words) - 15.59;

let difficulty = 'Very Easy';
if (flesch < 30) difficulty = 'Very Difficult';
else if (flesch < 50) difficulty = 'Difficult';
else if (flesch < 60) difficulty = 'Fairly Difficult';
else if (flesch < 70) difficulty = 'Standard';
else if (flesch < 80) difficulty = 'Fairly Easy';
else if (flesch < 90) difficulty = 'Easy';

return dalrotix.data([
    Math.round(flesch),
    Math.round(grade * 10) / 10,
    difficulty
]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["FleschScore", "GradeLevel", "Difficulty"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning main-area characters, boilerplate characters and
    /// the main-to-body ratio as a percentage string.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetContentToBoilerplateRatio()
    {
        // The ratio divides main characters by all body characters, and boilerplate characters are
        // reported but not part of that division. For example, 3000 main characters out of 4000
        // give "75%". An empty body gives "0%" instead of dividing by zero. A page with no main
        // element reports 0 content characters.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Content-to-Boilerplate Ratio",
            Description = "Calculates the ratio of unique main content to boilerplate (navigation, footer, sidebar). Low ratios indicate pages dominated by templates with little unique content.",
            Category = "Content Quality",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Content-to-Boilerplate Ratio",
                Code = @"
const mainEl = document.querySelector('main, [role=""main""], article, .content, #content');
const boilerplateEls = document.querySelectorAll('nav, header, footer, aside, [role=""navigation""], [role=""banner""], [role=""contentinfo""]');

const mainChars = mainEl ? mainEl.innerText.trim().length : 0;

let boilerplateChars = 0;
boilerplateEls.forEach(el => {
    boilerplateChars += el.innerText.trim().length;
});

const totalChars = (document.body?.innerText || '').trim().length;
const ratio = totalChars > 0 ? Math.round((mainChars / totalChars) * 100) : 0;

return dalrotix.data([mainChars, boilerplateChars, ratio + '%']);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["ContentChars", "BoilerplateChars", "ContentRatio"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning the heading sequence, "Valid" or "Invalid", and the
    /// issues joined with semicolons, or "None".
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetHeadingHierarchyValidator()
    {
        // A skip is flagged only when the level rises by more than one from the previous heading.
        // For example, H1 then H3 gives "H3 after H1 (skipped level)". Steps back down, such as H4
        // then H2, are not flagged. The first heading is never checked because prevLevel starts at
        // 0. Zero or several H1s add their own issue. The sequence shows at most 15 tags, followed
        // by "..." when there are more.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Heading Hierarchy Validator",
            Description = "Checks that headings follow a logical hierarchy (H1 → H2 → H3, no skipped levels). Reports the sequence and any issues found.",
            Category = "Content Quality",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Heading Hierarchy Validator",
                Code = @"
const headings = document.querySelectorAll('h1, h2, h3, h4, h5, h6');
const sequence = [];
const issues = [];
let prevLevel = 0;

headings.forEach(h => {
    const level = parseInt(h.tagName[1]);
    sequence.push(h.tagName);

    if (level > prevLevel + 1 && prevLevel !== 0) {
        issues.push(`${h.tagName} after H${prevLevel} (skipped level)`);
    }
    prevLevel = level;
});

const h1Count = document.querySelectorAll('h1').length;
if (h1Count === 0) issues.push('No H1 found');
if (h1Count > 1) issues.push(`${h1Count} H1s found`);

const isValid = issues.length === 0 ? 'Valid' : 'Invalid';
const headingOrder = sequence.slice(0, 15).join(' → ') + (sequence.length > 15 ? '...' : '');
const issueText = issues.join('; ') || 'None';

return dalrotix.data([headingOrder, isValid, issueText]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["HeadingOrder", "IsValid", "Issues"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning the number of distinct third-party script hosts,
    /// their sorted comma-joined names, and the largest cross-host script with its size.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetThirdPartyScripts()
    {
        // A host is third-party unless it equals the page host or ends with "." plus the page
        // host. For example, on example.com a script from cdn.example.com counts as first-party.
        // URLs that fail to parse are skipped. The largest entry comes from resource timing
        // entries whose URL does not contain the page host, sorted by transferSize. For example,
        // 153600 bytes shows as "(150KB)".
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Third-Party Scripts",
            Description = "Counts and identifies all third-party scripts loaded on the page with their domains. Helps identify script bloat, unexpected trackers, and performance drains.",
            Category = "Technical SEO",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Third-Party Scripts",
                Code = @"
const currentDomain = window.location.hostname;
const scripts = document.querySelectorAll('script[src]');
const thirdParty = new Map();

scripts.forEach(script => {
    try {
        const url = new URL(script.src);
        if (url.hostname !== currentDomain && !url.hostname.endsWith('.' + currentDomain)) {
            const domain = url.hostname;
            if (!thirdParty.has(domain)) {
                thirdParty.set(domain, script.src);
            }
        }
    } catch (e) {}
});

const domains = Array.from(thirdParty.keys()).sort().join(', ');
const count = thirdParty.size;

// Find largest script by looking at the DOM (actual size needs Performance API)
const entries = performance.getEntriesByType('resource')
    .filter(r => r.initiatorType === 'script' && !r.name.includes(currentDomain))
    .sort((a, b) => b.transferSize - a.transferSize);

const largest = entries.length > 0
    ? new URL(entries[0].name).hostname + ' (' + Math.round(entries[0].transferSize / 1024) + 'KB)'
    : '';

return dalrotix.data([count, domains, largest]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["ThirdPartyCount", "ThirdPartyDomains", "LargestScript"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning Yes or No, the matched framework name, and the
    /// banner position.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetCookieConsentDetection()
    {
        // Object.entries keeps insertion order for these string keys, so each named framework is
        // tried before the broad Generic selector, and the first element found ends the loop. A
        // fixed or sticky banner is "Fixed Top" when its top is above half the viewport. For
        // example, top 700 in an 800-pixel-high window gives "Fixed Bottom". Anything else is
        // "Inline".
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Cookie Consent Detection",
            Description = "Detects cookie consent banners and identifies their implementation type and position. Useful for auditing GDPR/CCPA compliance across a site and checking for CLS-causing banners.",
            Category = "Technical SEO",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Cookie Consent Detection",
                Code = @"
// Common cookie consent frameworks
const selectors = {
    'OneTrust': '#onetrust-banner-sdk',
    'CookieBot': '#CybotCookiebotDialog',
    'CookieYes': '.cky-consent-container',
    'Osano': '.osano-cm-window',
    'TrustArc': '.truste_box_overlay, .truste_overlay',
    'Complianz': '.cmplz-cookiebanner',
    'Cookie Notice': '#cookie-notice',
    'GDPR Cookie Compliance': '.moove-gdpr-cookie-info-bar',
    'Cookie Script': '#cookiescript_injected',
    'Generic': '[class*=""cookie-banner""], [class*=""cookie-consent""], [id*=""cookie-banner""], [id*=""cookie-consent""], [class*=""gdpr""], [id*=""gdpr""]'
};

let hasBanner = 'No', bannerType = '', position = '';

for (const [name, selector] of Object.entries(selectors)) {
    const el = document.querySelector(selector);
    if (el) {
        hasBanner = 'Yes';
        bannerType = name;
        const rect = el.getBoundingClientRect();
        const style = window.getComputedStyle(el);
        if (style.position === 'fixed' || style.position === 'sticky') {
            position = rect.top < window.innerHeight / 2 ? 'Fixed Top' : 'Fixed Bottom';
        } else {
            position = 'Inline';
        }
        break;
    }
}

return dalrotix.data([hasBanner, bannerType, position]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["HasBanner", "BannerType", "Position"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning native lazy, JS lazy and above-the-fold lazy image
    /// counts, plus the methods seen, or "None".
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetLazyLoadingAudit()
    {
        // An image with both loading="lazy" and a data-src, data-lazy-src or lazy class counts
        // once in each of the first two totals but only once in the above-the-fold total. "Above
        // the fold" means the image's top is less than the window height at the moment the script
        // runs.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Lazy Loading Audit",
            Description = "Audits lazy loading implementation — counts native vs JS-based lazy images and flags above-the-fold images that are incorrectly lazy-loaded (which hurts LCP).",
            Category = "Technical SEO",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Lazy Loading Audit",
                Code = @"
const images = document.querySelectorAll('img');
let nativeLazy = 0, jsLazy = 0, aboveFoldLazy = 0;
const methods = new Set();

images.forEach(img => {
    const isNativeLazy = img.loading === 'lazy';
    const isJsLazy = img.dataset.src || img.dataset.lazySrc ||
                     img.classList.contains('lazyload') ||
                     img.classList.contains('lazy');

    if (isNativeLazy) { nativeLazy++; methods.add('native'); }
    if (isJsLazy) { jsLazy++; methods.add('JS-based'); }

    // Check if above the fold AND lazy
    if ((isNativeLazy || isJsLazy) && img.getBoundingClientRect().top < window.innerHeight) {
        aboveFoldLazy++;
    }
});

return dalrotix.data([
    nativeLazy,
    jsLazy,
    aboveFoldLazy,
    Array.from(methods).join(', ') || 'None'
]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["NativeLazy", "JSLazy", "AboveFoldLazy", "Method"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning og:title, whether og:image exists, og:type,
    /// twitter:card or "Missing", and the issue list, or "All OK".
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetSocialMetaValidator()
    {
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Social Meta Validator",
            Description = "Extracts Open Graph and Twitter Card meta tags and validates completeness. Identifies pages with missing or incomplete social sharing metadata.",
            Category = "Technical SEO",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Social Meta Validator",
                Code = @"
const getMeta = (prop) => {
    const el = document.querySelector(`meta[property=""${prop}""], meta[name=""${prop}""]`);
    return el ? el.getAttribute('content') || '' : '';
};

const ogTitle = getMeta('og:title');
const ogImage = getMeta('og:image');
const ogType = getMeta('og:type');
const ogDesc = getMeta('og:description');
const ogUrl = getMeta('og:url');
const twitterCard = getMeta('twitter:card');

const issues = [];
if (!ogTitle) issues.push('Missing og:title');
if (!ogImage) issues.push('Missing og:image');
if (!ogType) issues.push('Missing og:type');
if (!ogDesc) issues.push('Missing og:description');
if (!ogUrl) issues.push('Missing og:url');
if (!twitterCard) issues.push('Missing twitter:card');

// Check image URL is absolute
if (ogImage && !ogImage.startsWith('http')) {
    issues.push('og:image not absolute URL');
}

return dalrotix.data([
    ogTitle,
    ogImage ? 'Yes' : 'No',
    ogType,
    twitterCard || 'Missing',
    issues.join('; ') || 'All OK'
]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["OGTitle", "OGImage", "OGType", "TwitterCard", "Issues"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Action snippet that returns the promise from scrollStep instead of calling
    /// dalrotix.data.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetScrollToBottom()
    {
        // Each pass jumps to the current bottom, waits one second, and stops early when
        // scrollHeight has not grown. At most 10 passes plus the final 500 ms wait give about 10.5
        // seconds, which stays inside the 15-second timeout. Raising maxScrolls or the delay needs
        // a matching rise in TimeoutSeconds. Returning to the top restores the scroll position
        // that later viewport-based checks measure from.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Scroll to Bottom",
            Description = "Progressively scrolls to the bottom of the page to trigger lazy-loaded content, infinite scroll, and deferred images. Run this before extraction snippets to ensure all content is loaded.",
            Category = "Page Interactions",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Scroll to Bottom",
                Code = @"
const scrollStep = async () => {
    const maxScrolls = 10;
    const delay = ms => new Promise(r => setTimeout(r, ms));

    for (let i = 0; i < maxScrolls; i++) {
        const prevHeight = document.body.scrollHeight;
        window.scrollTo(0, document.body.scrollHeight);
        await delay(1000);

        // Stop if no new content loaded
        if (document.body.scrollHeight === prevHeight) break;
    }

    // Scroll back to top for other snippets
    window.scrollTo(0, 0);
    await delay(500);
};

return scrollStep();
",
                SnippetType = JavaScriptSnippetType.Action,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 15,
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Action snippet that clicks at most one element and returns nothing.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetAcceptCookieConsent()
    {
        // Selectors are tried in list order, so the framework-specific buttons come before the
        // broad id or class "accept" patterns. An element whose offsetParent is null is passed
        // over, and the loop moves on to the next selector. After the first click the loop ends,
        // even if other banners remain.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Accept Cookie Consent",
            Description = "Automatically clicks \"Accept\" on common cookie consent banners. Useful when cookie overlays interfere with content extraction or screenshots.",
            Category = "Page Interactions",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Accept Cookie Consent",
                Code = @"
const acceptSelectors = [
    '#onetrust-accept-btn-handler',
    '#CybotCookiebotDialogBodyLevelButtonLevelOptinAllowAll',
    '.cky-btn-accept',
    '#cookie-notice .cn-accept-cookie',
    '.cmplz-accept',
    '[data-cookieagree=""agree""]',
    'button[id*=""accept""]',
    'button[class*=""accept""]',
    'a[id*=""accept""]',
];

for (const selector of acceptSelectors) {
    const btn = document.querySelector(selector);
    if (btn && btn.offsetParent !== null) {
        btn.click();
        break;
    }
}
",
                SnippetType = JavaScriptSnippetType.Action,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Action snippet that returns the promise from trigger so the hover sequence can
    /// complete before its timeout.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetTriggerMouseoverOnNavigation()
    {
        // Links are deduplicated by trimmed text, so repeated labels and empty links are hovered
        // only once or not at all. Both mouseover and mouseenter are sent with bubbles: true,
        // followed by a 300 ms pause. The cap of 20 distinct labels bounds the run at about 6
        // seconds of pauses, within the 10-second timeout.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Trigger Mouseover on Navigation",
            Description = "Fires mouseover events on primary navigation links to reveal dropdown/mega menu content that might contain links the crawler wouldn't otherwise discover.",
            Category = "Page Interactions",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Trigger Mouseover on Navigation",
                Code = @"
const navLinks = document.querySelectorAll(
    'nav a, [role=""navigation""] a, .main-nav a, .primary-nav a, header nav a'
);
const delay = ms => new Promise(r => setTimeout(r, ms));

const trigger = async () => {
    const seen = new Set();
    for (const link of navLinks) {
        const text = link.textContent.trim();
        if (seen.has(text) || !text) continue;
        seen.add(text);

        link.dispatchEvent(new MouseEvent('mouseover', { bubbles: true }));
        link.dispatchEvent(new MouseEvent('mouseenter', { bubbles: true }));
        await delay(300);

        if (seen.size >= 20) break; // Cap to avoid slow crawls
    }
};

return trigger();
",
                SnippetType = JavaScriptSnippetType.Action,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 10,
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning the internal link count, distinct anchor texts, and
    /// generic anchor count.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetInternalLinkAnchorText()
    {
        // Here a link is internal only when its hostname equals the page host exactly, so
        // subdomain links are excluded, unlike the third-party script check. Text is trimmed and
        // whitespace runs collapse before the Set dedups it. The generic count adds every
        // occurrence rather than unique texts. The regex must match the whole text, so "Read More"
        // counts and "Read more about pricing" does not.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Internal Link Anchor Text",
            Description = "Analyses internal link anchor text quality. Counts total internal links, unique anchor texts, and generic/unhelpful anchors like \"click here\", \"read more\", \"learn more\".",
            Category = "SEO Metadata",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Internal Link Anchor Text",
                Code = @"
const currentHost = window.location.hostname;
const links = document.querySelectorAll('a[href]');
const anchors = new Set();
let internalCount = 0, genericCount = 0;

const genericPatterns = /^(click here|read more|learn more|here|more|link|this|go|see more|view|details|continue|download|info|submit)$/i;

links.forEach(link => {
    try {
        const url = new URL(link.href);
        if (url.hostname === currentHost) {
            internalCount++;
            const text = link.textContent.trim().replace(/\s+/g, ' ');
            if (text) {
                anchors.add(text);
                if (genericPatterns.test(text)) genericCount++;
            }
        }
    } catch (e) {}
});

return dalrotix.data([internalCount, anchors.size, genericCount]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["InternalLinks", "UniqueAnchors", "GenericAnchors"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning four counts in ColumnNames order.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetResourceHintsAudit()
    {
        // Each selector matches the rel attribute's whole value exactly, so a link whose rel holds
        // several tokens, such as "preconnect dns-prefetch", matches none of the four counts.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Resource Hints Audit",
            Description = "Counts resource hint link elements (preconnect, prefetch, preload, dns-prefetch). Identifies pages missing performance-critical hints or over-using them.",
            Category = "SEO Metadata",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Resource Hints Audit",
                Code = @"
const preconnect = document.querySelectorAll('link[rel=""preconnect""]').length;
const prefetch = document.querySelectorAll('link[rel=""prefetch""]').length;
const preload = document.querySelectorAll('link[rel=""preload""]').length;
const dnsPrefetch = document.querySelectorAll('link[rel=""dns-prefetch""]').length;

return dalrotix.data([preconnect, prefetch, preload, dnsPrefetch]);
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["Preconnect", "Prefetch", "Preload", "DNSPrefetch"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces an Extraction snippet returning used heap, total heap, and utilisation as strings.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetJsMemoryUsage()
    {
        // performance.memory is a non-standard Chrome property, so other engines take the branch
        // that returns "N/A" three times. Bytes are divided by 1024 twice and rounded. For
        // example, 52428800 used and 104857600 total give "50MB", "100MB" and "50%". A total of 0
        // leaves utilisation empty.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "JS Memory Usage",
            Description = "Reports Chrome's JavaScript heap memory usage for the page. Identifies memory-heavy pages that could cause performance issues on low-end devices.",
            Category = "SEO Metadata",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "JS Memory Usage",
                Code = @"
if (performance.memory) {
    const used = Math.round(performance.memory.usedJSHeapSize / 1024 / 1024);
    const total = Math.round(performance.memory.totalJSHeapSize / 1024 / 1024);
    const utilisation = total > 0 ? Math.round((used / total) * 100) + '%' : '';
    return dalrotix.data([used + 'MB', total + 'MB', utilisation]);
} else {
    return dalrotix.data(['N/A', 'N/A', 'N/A']);
}
",
                SnippetType = JavaScriptSnippetType.Extraction,
                Timing = JavaScriptSnippetTiming.AfterLoad,
                TimeoutSeconds = 5,
                ColumnNames = ["UsedHeapMB", "TotalHeapMB", "HeapUtilisation"],
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Produces a BeforeLoad Action snippet, so the createElement replacement is in place before
    /// page scripts run.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetBlockCookieConsentScripts()
    {
        // The wrapper calls the saved, bound original, then replaces setAttribute on each new
        // script element only. A src whose lower-cased value contains any listed fragment is
        // dropped silently. Every other attribute, and every src without a match, passes through
        // unchanged. Scripts written directly in the page markup never go through createElement.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Block Cookie Consent Scripts",
            Description = "Prevents cookie consent banner scripts from loading entirely by intercepting their script injection. Results in faster page loads and no consent overlays.",
            Category = "Pre-Load Actions",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Block Cookie Consent Scripts",
                Code = @"
// Override document.createElement to block known consent scripts
const originalCreateElement = document.createElement.bind(document);
document.createElement = function(tagName) {
    const el = originalCreateElement(tagName);
    if (tagName.toLowerCase() === 'script') {
        const originalSetAttribute = el.setAttribute.bind(el);
        el.setAttribute = function(name, value) {
            if (name === 'src' && typeof value === 'string') {
                const blocked = ['cookiebot', 'onetrust', 'cookieyes', 'osano',
                                 'cookielaw', 'cookie-script', 'complianz'];
                if (blocked.some(b => value.toLowerCase().includes(b))) {
                    return; // Don't set the src — script won't load
                }
            }
            return originalSetAttribute(name, value);
        };
    }
    return el;
};
",
                SnippetType = JavaScriptSnippetType.Action,
                Timing = JavaScriptSnippetTiming.BeforeLoad,
                TimeoutSeconds = 5,
                Enabled = true,
            },
        };
    }

    /// <summary>
    /// Runs before load so the observers exist from the first paint, and buffered: true also
    /// replays entries recorded before observe was called. Results collect on window.__dalrotixPerf
    /// for a later snippet to read.
    /// </summary>
    private static JavaScriptSnippetLibraryItem GetCaptureEarlyPerformanceEntries()
    {
        // Each observer is created in its own try block, so an engine that does not support one
        // entry type still registers the other. Layout shifts marked hadRecentInput are left out,
        // and totalCLS is the plain sum of every other shift's value. Long tasks increase the
        // count and keep the longest rounded duration in milliseconds. Reading
        // window.__dalrotixPerf is only meaningful after this snippet has run.
        return new JavaScriptSnippetLibraryItem
        {
            Name = "Capture Early Performance Entries",
            Description = "Sets up a PerformanceObserver before the page loads to capture ALL layout shifts and long tasks from the very first paint. Stores results on window.__dalrotixPerf for later extraction.",
            Category = "Pre-Load Actions",
            BuiltIn = true,
            Snippet = new JavaScriptSnippetItem
            {
                Name = "Capture Early Performance Entries",
                Code = @"
window.__dalrotixPerf = {
    layoutShifts: [],
    longTasks: [],
    totalCLS: 0,
    longTaskCount: 0,
    longestTask: 0
};

// Layout shifts
try {
    new PerformanceObserver(list => {
        for (const entry of list.getEntries()) {
            if (!entry.hadRecentInput) {
                window.__dalrotixPerf.totalCLS += entry.value;
                window.__dalrotixPerf.layoutShifts.push({
                    value: entry.value,
                    time: Math.round(entry.startTime)
                });
            }
        }
    }).observe({ type: 'layout-shift', buffered: true });
} catch (e) {}

// Long tasks
try {
    new PerformanceObserver(list => {
        for (const entry of list.getEntries()) {
            window.__dalrotixPerf.longTaskCount++;
            const duration = Math.round(entry.duration);
            if (duration > window.__dalrotixPerf.longestTask) {
                window.__dalrotixPerf.longestTask = duration;
            }
        }
    }).observe({ type: 'longtask', buffered: true });
} catch (e) {}
",
                SnippetType = JavaScriptSnippetType.Action,
                Timing = JavaScriptSnippetTiming.BeforeLoad,
                TimeoutSeconds = 5,
                Enabled = true,
            },
        };
    }
}
