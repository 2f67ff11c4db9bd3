// Stand-in for the uutils coreutils WebAssembly build that BrowserUutilsCoreutilsRunner loads in the
// browser (not available on this machine). It runs a few coreutils commands itself, on the
// arguments and standard input it is sent, and answers in the runner's result shape.

function lines(text) {
    if (!text) return [];
    const parts = text.split("\n");
    if (parts[parts.length - 1] === "") parts.pop();
    return parts;
}

function joinLines(items) {
    return items.length ? items.join("\n") + "\n" : "";
}

function countOption(args, flag, fallback) {
    const i = args.indexOf(flag);
    if (i >= 0 && i + 1 < args.length) return parseInt(args[i + 1], 10);
    const inline = args.find(a => /^-\d+$/.test(a));
    return inline ? parseInt(inline.slice(1), 10) : fallback;
}

const commands = {
    echo: (args) => ({ stdout: (args[0] === "-n" ? args.slice(1).join(" ") : args.join(" ") + "\n") }),
    cat: (args, stdin) => ({ stdout: stdin }),
    rev: (args, stdin) => ({ stdout: joinLines(lines(stdin).map(l => [...l].reverse().join(""))) }),
    sort: (args, stdin) => {
        let items = lines(stdin);
        items = args.includes("-n") ? items.sort((a, b) => parseFloat(a) - parseFloat(b)) : items.sort();
        if (args.includes("-r")) items.reverse();
        if (args.includes("-u")) items = items.filter((l, i) => i === 0 || l !== items[i - 1]);
        return { stdout: joinLines(items) };
    },
    uniq: (args, stdin) => {
        const items = lines(stdin);
        const out = [];
        for (let i = 0; i < items.length; i++) {
            let n = 1;
            while (i + 1 < items.length && items[i + 1] === items[i]) { i++; n++; }
            out.push(args.includes("-c") ? `${String(n).padStart(7)} ${items[i]}` : items[i]);
        }
        return { stdout: joinLines(out) };
    },
    head: (args, stdin) => ({ stdout: joinLines(lines(stdin).slice(0, countOption(args, "-n", 10))) }),
    tail: (args, stdin) => {
        const n = countOption(args, "-n", 10);
        const items = lines(stdin);
        return { stdout: joinLines(n === 0 ? [] : items.slice(-n)) };
    },
    wc: (args, stdin) => {
        const counts = {
            l: (stdin.match(/\n/g) || []).length,
            w: stdin.split(/\s+/).filter(Boolean).length,
            c: new TextEncoder().encode(stdin).length,
        };
        const flags = args.filter(a => /^-[lwc]+$/.test(a)).join("").replace(/-/g, "");
        const picked = (flags || "lwc").split("").map(f => counts[f]);
        return { stdout: picked.map(v => String(v).padStart(flags.length === 1 ? 0 : 7)).join(" ").trim() + "\n" };
    },
    tr: (args, stdin) => {
        if (args[0] === "-d" && args.length >= 2) {
            const drop = new Set([...args[1]]);
            return { stdout: [...stdin].filter(c => !drop.has(c)).join("") };
        }
        if (args.length < 2) return { stderr: "tr: missing operand\n", exitCode: 1 };
        const [from, to] = args;
        const expand = s => s.replace(/(.)-(.)/g, (_, a, b) => {
            let r = "";
            for (let c = a.charCodeAt(0); c <= b.charCodeAt(0); c++) r += String.fromCharCode(c);
            return r;
        });
        const f = [...expand(from)], t = [...expand(to)];
        return { stdout: [...stdin].map(c => { const i = f.indexOf(c); return i < 0 ? c : t[Math.min(i, t.length - 1)]; }).join("") };
    },
    seq: (args) => {
        const nums = args.map(Number);
        if (!nums.length || nums.some(isNaN)) return { stderr: "seq: invalid argument\n", exitCode: 1 };
        const [first, step, last] = nums.length === 1 ? [1, 1, nums[0]] : nums.length === 2 ? [nums[0], 1, nums[1]] : nums;
        const out = [];
        for (let v = first; step > 0 ? v <= last : v >= last; v += step) out.push(v);
        return { stdout: joinLines(out.map(String)) };
    },
    basename: (args) => ({ stdout: (args[0] || "").replace(/\/+$/, "").split("/").pop() + "\n" }),
    dirname: (args) => {
        const path = (args[0] || "").replace(/\/+$/, "");
        const i = path.lastIndexOf("/");
        return { stdout: (i < 0 ? "." : i === 0 ? "/" : path.slice(0, i)) + "\n" };
    },
    true: () => ({}),
    false: () => ({ exitCode: 1 }),
};

export function execute(request) {
    const command = (request && request.command || "").trim();
    const args = (request && request.arguments) || [];
    const stdin = (request && request.stdin) || "";
    const run = commands[command];
    if (!run) {
        return { exitCode: 127, stdout: "", stderr: `${command || "(empty)"}: command not found\n`, engine: "uutils-wasm" };
    }
    try {
        const result = run(args, stdin);
        return {
            exitCode: result.exitCode ?? 0,
            stdout: result.stdout ?? "",
            stderr: result.stderr ?? "",
            engine: "uutils-wasm",
        };
    } catch (e) {
        return { exitCode: 1, stdout: "", stderr: `${command}: ${e.message}\n`, engine: "uutils-wasm" };
    }
}
