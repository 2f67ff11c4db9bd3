// Places SxTooltip bubbles beside their trigger (an element or an external anchor id), keeps them there while
// the page scrolls or resizes, and forwards pointer/focus/keyboard events of an external anchor to .NET.

const watchers = new Map();
const anchorBindings = new Map();

function resolve(trigger) {
    return typeof trigger === "string" ? document.getElementById(trigger) : trigger;
}

export function positionTooltip(trigger, tooltip, position, withArrow) {
    const t = resolve(trigger);
    if (!t || !tooltip || !t.isConnected) return;
    const gap = withArrow ? 10 : 6;
    // Fixed before measuring, so the bubble is measured at its own width, not its container's.
    tooltip.style.position = "fixed";
    const a = t.getBoundingClientRect();
    const b = tooltip.getBoundingClientRect();
    const vw = window.innerWidth, vh = window.innerHeight;
    let side = position === "auto" ? "top" : position;
    if (side === "top" && a.top - b.height - gap < 0) side = "bottom";
    else if (side === "bottom" && a.bottom + b.height + gap > vh) side = "top";
    else if (side === "left" && a.left - b.width - gap < 0) side = "right";
    else if (side === "right" && a.right + b.width + gap > vw) side = "left";

    let top, left;
    if (side === "top" || side === "bottom") {
        top = side === "top" ? a.top - b.height - gap : a.bottom + gap;
        left = a.left + (a.width - b.width) / 2;
    } else {
        left = side === "left" ? a.left - b.width - gap : a.right + gap;
        top = a.top + (a.height - b.height) / 2;
    }
    left = Math.min(Math.max(left, 4), Math.max(4, vw - b.width - 4));
    top = Math.min(Math.max(top, 4), Math.max(4, vh - b.height - 4));
    tooltip.style.top = top + "px";
    tooltip.style.left = left + "px";
    tooltip.setAttribute("data-placement", side);
}

export function watchTooltipPosition(id, trigger, tooltip, position, withArrow) {
    unwatchTooltipPosition(id);
    if (!resolve(trigger) || !tooltip) return false;
    const update = () => positionTooltip(trigger, tooltip, position, withArrow);
    window.addEventListener("scroll", update, true);
    window.addEventListener("resize", update);
    watchers.set(id, update);
    return true;
}

export function unwatchTooltipPosition(id) {
    const update = watchers.get(id);
    if (!update) return;
    window.removeEventListener("scroll", update, true);
    window.removeEventListener("resize", update);
    watchers.delete(id);
}

export function bindExternalAnchor(anchorId, tooltipId, dotNetRef) {
    unbindExternalAnchor(tooltipId);
    const anchor = document.getElementById(anchorId);
    if (!anchor) return false;
    const call = (name) => () => dotNetRef.invokeMethodAsync(name).catch(() => { });
    const handlers = {
        mouseenter: call("SxTooltipAnchorEnter"),
        mouseleave: call("SxTooltipAnchorLeave"),
        focusin: call("SxTooltipAnchorFocus"),
        focusout: call("SxTooltipAnchorBlur"),
        click: call("SxTooltipAnchorClick"),
        keydown: (e) => { if (e.key === "Escape") call("SxTooltipAnchorEscape")(); }
    };
    for (const [type, fn] of Object.entries(handlers)) anchor.addEventListener(type, fn);
    anchor.setAttribute("aria-describedby", tooltipId);
    anchorBindings.set(tooltipId, { anchor, anchorId, handlers });
    return true;
}

export function unbindExternalAnchor(tooltipId) {
    const binding = anchorBindings.get(tooltipId);
    if (!binding) return;
    for (const [type, fn] of Object.entries(binding.handlers)) binding.anchor.removeEventListener(type, fn);
    if (binding.anchor.getAttribute("aria-describedby") === tooltipId) binding.anchor.removeAttribute("aria-describedby");
    anchorBindings.delete(tooltipId);
}

export function setExternalAnchorDescribedBy(tooltipId, describedBy) {
    const binding = anchorBindings.get(tooltipId);
    if (!binding) return;
    if (describedBy) binding.anchor.setAttribute("aria-describedby", describedBy);
    else binding.anchor.removeAttribute("aria-describedby");
}

export function isExternalAnchorBindingCurrent(tooltipId, anchorId) {
    const binding = anchorBindings.get(tooltipId);
    return !!binding && binding.anchorId === anchorId && binding.anchor.isConnected &&
        document.getElementById(anchorId) === binding.anchor;
}
