/*
 * Maps short feature identifiers, such as "css-grid" or "fetch", to readable feature names held in
 * two tables: features listed as missing and features listed as partial. The static constructor
 * fills both tables once through InitFeatures, before any member of the class runs, so GetFeature
 * needs no setup call. GetFeature searches the missing table first, then the partial table, and
 * returns the stored name or an empty string. Validate returns a new
 * GoogleBotFeatureValidatorResults and reads neither table itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace Dalrotix.Core.Chrome
{
	/// <summary>
	/// All state is static and shared by every caller. After InitFeatures returns, the shown code
	/// only reads the two dictionaries and never changes them.
	/// </summary>
	internal class GoogleBotFeatureValidator
	{
		/// <summary>
		/// Identifier-to-name table for features listed as missing. It is assigned only in
		/// InitFeatures, so it is non-null once the type is initialised.
		/// </summary>
		private static Dictionary<string, string> Missing;
		/// <summary>
		/// Identifier-to-name table for features listed as partial. GetFeature consults it only
		/// after a miss in Missing.
		/// </summary>
		private static Dictionary<string, string> Partial;

		/// <summary>
		/// The runtime runs a static constructor once, before the first access to any static
		/// member. This is what guarantees that Missing and Partial exist when GetFeature is first
		/// called. If InitFeatures throws, the type fails to initialise and every later use of the
		/// class throws TypeInitializationException.
		/// </summary>
		static GoogleBotFeatureValidator()
		{
			InitFeatures();
		}

		/// <summary>
		/// Builds a fresh results object on every call and passes no table data to it. Any checking
		/// that object does happens in its own code.
		/// </summary>
		public static GoogleBotFeatureValidatorResults Validate()
		{
			return new GoogleBotFeatureValidatorResults();
		}

		/// <summary>
		/// Lookups use the default string comparer, so matching is ordinal and case-sensitive.
		/// "css-grid" finds "CSS Grid Layout", but "CSS-Grid" finds nothing and yields an empty
		/// string. A null id makes ContainsKey throw ArgumentNullException instead of returning
		/// empty.
		/// </summary>
		public static string GetFeature(string id)
		{
			// Missing is checked first, so if the same identifier were ever added to both tables,
			// the Missing name would win. Example: "fetch" is not in Missing, so control falls
			// through and the next line returns "Fetch".
			if (Missing.ContainsKey(id)) return Missing[id];
			if (Partial.ContainsKey(id)) return Partial[id];
			// Every stored name is non-empty, so an empty result reliably means the identifier is
			// in neither table. It does not tell the caller which table was searched.
			return string.Empty;
		}

		/// <summary>
		/// Called only from the static constructor. It replaces both fields with new dictionaries,
		/// so calling it again would discard nothing but rebuild the same contents.
		/// </summary>
		private static void InitFeatures()
		{
			// Dictionary.Add throws ArgumentException on a repeated key. A duplicate identifier
			// added anywhere below would therefore abort the static constructor and leave the
			// whole class unusable. Keep each identifier unique within its table.
			Missing = new Dictionary<string, string>();
			Missing.Add("css-text-justify", "CSS text-justify");
			Missing.Add("variable-fonts", "Variable fonts");
			Missing.Add("css-sticky", "CSS position:sticky");
			Missing.Add("css-scroll-behavior", "CSSOM Scroll-behavior");
			Missing.Add("css-deviceadaptation", "CSS Device Adaptation");
			Missing.Add("css-overscroll-behavior", "CSS overscroll-behavior");
			Missing.Add("css-has", ":has() CSS relational pseudo-class");
			Missing.Add("css-display-contents", "CSS display: contents");
			Missing.Add("css-not-sel-list", "selector list argument of :not()");
			Missing.Add("css-rrggbbaa", "#rrggbbaa hex color notation");
			// The readable name holds the HTML entity "&gt;&gt;" rather than ">>". It is returned
			// exactly as stored, so it reads correctly only when written into HTML unescaped. In
			// plain text, or after a second encoding, the entity text shows.
			Missing.Add("css-descendant-gtgt", "Explicit descendant combinator &gt;&gt;");
			Missing.Add("css-dir-pseudo", ":dir() CSS pseudo-class");
			Missing.Add("css-initial-letter", "CSS Initial Letter");
			Missing.Add("css-font-stretch", "CSS font-stretch");
			Missing.Add("font-family-system-ui", "system-ui value for font-family");
			Missing.Add("font-size-adjust", "CSS font-size-adjust");
			Missing.Add("css-exclusions", "CSS Exclusions Level 1");
			Missing.Add("css-containment", "CSS Containment");
			Missing.Add("css-hanging-punctuation", "CSS hanging-punctuation");
			Missing.Add("css-text-orientation", "CSS text-orientation");
			Missing.Add("css-revert-value", "CSS revert value");
			Missing.Add("css-placeholder-shown", ":placeholder-shown CSS pseudo-class");
			Missing.Add("css-font-rendering-controls", "CSS font-rendering controls");
			Missing.Add("css3-attr", "CSS3 attr() function for all properties");
			Missing.Add("css-grid", "CSS Grid Layout");
			Missing.Add("css-focus-within", ":focus-within CSS pseudo-class");
			Missing.Add("css-case-insensitive", "Case-insensitive CSS attribute selectors");
			Missing.Add("css-snappoints", "CSS Scroll snap points");
			Missing.Add("css-nth-child-of", "selector list argument of :nth-child and :nth-last-child CSS pseudo-classes");
			Missing.Add("prefers-reduced-motion", "prefers-reduced-motion media query");
			Missing.Add("css-focus-visible", ":focus-visible CSS pseudo-class");
			Missing.Add("css-conic-gradients", "CSS Conical Gradients");
			Missing.Add("css-motion-paths", "CSS Motion Path");
			Missing.Add("css-apply-rule", "CSS @apply rule");
			Missing.Add("css-caret-color", "CSS caret-color");
			Missing.Add("css-regions", "CSS Regions");
			Missing.Add("css-element-function", "CSS element() function");
			Missing.Add("css-marker-pseudo", "CSS ::marker pseudo-element");
			Missing.Add("font-variant-alternates", "CSS font-variant-alternates");
			Missing.Add("css-at-counter-style", "CSS Counter Styles");
			Missing.Add("css-variables", "CSS Variables (Custom Properties)");
			Missing.Add("css-hyphens", "CSS Hyphenation");
			Missing.Add("css-image-orientation", "CSS3 image-orientation");
			Missing.Add("text-decoration", "text-decoration styling");
			Missing.Add("css-overflow-anchor", "CSS overflow-anchor (Scroll Anchoring)");
			Missing.Add("css-text-align-last", "CSS3 text-align-last");
			Missing.Add("text-size-adjust", "CSS text-size-adjust");
			Missing.Add("run-in", "display: run-in");
			Missing.Add("flow-root", "display: flow-root");
			Missing.Add("css-backdrop-filter", "CSS Backdrop Filter");
			Missing.Add("css-filter-function", "CSS filter() function");
			Missing.Add("style-scoped", "Scoped CSS");
			Missing.Add("css-paint-api", "CSS Paint API");
			Missing.Add("webgl2", "WebGL 2.0");
			Missing.Add("passive-event-listener", "Passive event listeners");
			Missing.Add("once-event-listener", "'once' event listener option");
			Missing.Add("lazyload", "Resource Hints: Lazyload");
			Missing.Add("shadowdomv1", "Shadow DOM v1");
			Missing.Add("client-hints-dpr-width-viewport", "Client Hints: DPR, Width, Viewport-Width");
			Missing.Add("document-scrollingelement", "document.scrollingElement");
			Missing.Add("keyboardevent-key", "KeyboardEvent.key");
			Missing.Add("link-rel-preload", "Resource Hints: preload");
			Missing.Add("dom-manip-convenience", "DOM manipulation convenience methods");
			Missing.Add("keyboardevent-code", "KeyboardEvent.code");
			Missing.Add("link-rel-preconnect", "Resource Hints: preconnect");
			Missing.Add("custom-elementsv1", "Custom Elements v1");
			Missing.Add("input-inputmode", "inputmode attribute");
			Missing.Add("rellist", "relList (DOMTokenList)");
			Missing.Add("rel-noopener", "rel=noopener");
			Missing.Add("mediacapture-fromelement", "Media Capture from DOM Elements API");
			Missing.Add("intersectionobserver", "IntersectionObserver");
			Missing.Add("netinfo", "Network Information API");
			Missing.Add("auxclick", "Auxclick");
			Missing.Add("resizeobserver", "Resize Observer");
			Missing.Add("mediarecorder", "MediaRecorder API");
			Missing.Add("pointer", "Pointer events");
			Missing.Add("videotracks", "Video Tracks");
			Missing.Add("audiotracks", "Audio Tracks");
			Missing.Add("menu", "Context menu item (menuitem element)");
			Missing.Add("iframe-seamless", "seamless attribute for iframes");
			Missing.Add("html-media-capture", "HTML Media Capture");
			Missing.Add("offscreencanvas", "OffscreenCanvas");
			Missing.Add("beforeafterprint", "Printing Events");
			Missing.Add("link-icon-svg", "SVG favicons");
			Missing.Add("subresource-integrity", "Subresource Integrity");
			Missing.Add("object-values", "Object.values method");
			Missing.Add("arrow-functions", "Arrow functions");
			Missing.Add("rest-parameters", "Rest parameters");
			Missing.Add("proxy", "Proxy object");
			Missing.Add("async-functions", "Async functions");
			Missing.Add("es6-module", "JavaScript modules via script tag");
			Missing.Add("es6-class", "ES6 classes");
			Missing.Add("array-includes", "Array.prototype.includes");
			Missing.Add("midi", "Web MIDI API");
			Missing.Add("proximity", "Proximity API");
			Missing.Add("webvr", "WebVR API");
			Missing.Add("webusb", "WebUSB");
			Missing.Add("streams", "Streams");
			Missing.Add("objectrtc", "Object RTC (ORTC) API for WebRTC");
			Missing.Add("push-api", "Push API");
			Missing.Add("broadcastchannel", "BroadcastChannel");
			Missing.Add("setimmediate", "Efficient Script Yielding: setImmediate()");
			Missing.Add("web-share", "Web Share API");
			Missing.Add("ambient-light", "Ambient Light API");
			Missing.Add("ime", "Input Method Editor API");
			Missing.Add("requestidlecallback", "requestIdleCallback");
			Missing.Add("urlsearchparams", "URLSearchParams");
			Missing.Add("payment-request", "Payment Request API");
			Missing.Add("background-sync", "Background Sync API");
			Missing.Add("web-bluetooth", "Web Bluetooth");
			Missing.Add("indexeddb2", "IndexedDB 2.0");
			Missing.Add("credential-management", "Credential Management API");
			Missing.Add("permissions-api", "Permissions API");
			Missing.Add("unhandledrejection", "unhandledrejection/rejectionhandled events");
			Missing.Add("jpegxr", "JPEG XR image format");
			Missing.Add("brotli", "Brotli Accept-Encoding/Content-Encoding");
			Missing.Add("mpeg-dash", "Dynamic Adaptive Streaming over HTTP (MPEG-DASH)");
			Missing.Add("hevc", "HEVC/H.265 video format");
			Missing.Add("eot", "EOT - Embedded OpenType fonts");
			Missing.Add("xhtmlsmil", "XHTML+SMIL animation");
			Missing.Add("mathml", "MathML");
			Missing.Add("wasm", "WebAssembly");
			Missing.Add("heif", "HEIF/ISO Base Media File Format");
			Missing.Add("http-live-streaming", "HTTP Live Streaming (HLS)");
			Missing.Add("flac", "FLAC audio format");
			Missing.Add("jpeg2000", "JPEG 2000 image format");
			Missing.Add("apng", "Animated PNG (APNG)");
			Missing.Add("svg-fonts", "SVG fonts");
			Missing.Add("upgradeinsecurerequests", "Upgrade Insecure Requests");
			Missing.Add("tls1-3", "TLS 1.3");
			Missing.Add("same-site-cookie-attribute", "'SameSite' cookie attribute");

			// Partial is filled after Missing, but neither table depends on the other's contents.
			// The only ordering that matters between them is the search order in GetFeature.
			Partial = new Dictionary<string, string>();
			Partial.Add("css-appearance", "CSS Appearance");
			Partial.Add("css-in-out-of-range", ":in-range and :out-of-range CSS pseudo-classes");
			Partial.Add("css-masks", "CSS Masks");
			Partial.Add("css-text-indent", "CSS text-indent");
			Partial.Add("css-page-break", "CSS page-break properties");
			Partial.Add("css-default-pseudo", ":default CSS pseudo-class");
			Partial.Add("css-placeholder", "::placeholder CSS pseudo-element");
			Partial.Add("css-matches-pseudo", ":matches() CSS pseudo-class");
			Partial.Add("css-boxdecorationbreak", "CSS box-decoration-break");
			Partial.Add("css-clip-path", "CSS clip-path property (for HTML)");
			Partial.Add("multicolumn", "CSS3 Multiple column layout");
			Partial.Add("font-smooth", "CSS font-smooth");
			Partial.Add("text-emphasis", "text-emphasis styling");
			Partial.Add("css3-tabsize", "CSS3 tab-size");
			Partial.Add("border-image", "CSS3 Border images");
			Partial.Add("word-break", "CSS3 word-break");
			Partial.Add("css-logical-props", "CSS Logical Properties");
			Partial.Add("path2d", "Path2D");
			// "&amp;" is stored already entity-encoded, with the same caveat as the "&gt;" entry
			// above.
			Partial.Add("input-autocomplete-onoff", "autocomplete attribute: on &amp; off values");
			Partial.Add("mutation-events", "Mutation events");
			Partial.Add("dommatrix", "DOMMatrix");
			Partial.Add("media-fragments", "Media Fragments");
			Partial.Add("web-animation", "Web Animations API");
			Partial.Add("scrollintoview", "scrollIntoView");
			Partial.Add("ruby", "Ruby annotation");
			Partial.Add("datalist", "Datalist element");
			Partial.Add("forms", "HTML5 form features");
			// The identifier and the readable name are the same text here and on the next line, so
			// GetFeature("const") returns "const".
			Partial.Add("const", "const");
			Partial.Add("let", "let");
			Partial.Add("fullscreen", "Full Screen API");
			Partial.Add("speech-recognition", "Speech Recognition API");
			Partial.Add("serviceworkers", "Service Workers");
			Partial.Add("fetch", "Fetch");
			// This name also stores "&amp;" already entity-encoded, so it shows as "&" only when
			// the text is inserted into HTML without further escaping.
			Partial.Add("deviceorientation", "DeviceOrientation &amp; DeviceMotion events");
			Partial.Add("stream", "getUserMedia/Stream API");
			Partial.Add("clipboard", "Clipboard API");
			Partial.Add("eme", "Encrypted Media Extensions");
			Partial.Add("asmjs", "asm.js");
			Partial.Add("wai-aria", "WAI-ARIA Accessibility features");
			Partial.Add("svg-fragment", "SVG fragment identifiers");
			Partial.Add("svg-html", "SVG effects for HTML");
			Partial.Add("x-frame-options", "X-Frame-Options HTTP header");
			Partial.Add("referrer-policy", "Referrer Policy");
		}
	}
}
