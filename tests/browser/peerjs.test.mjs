// Drives the example in headless Chromium; run through run.sh, which starts the servers.
import { test, before, after } from "node:test";
import assert from "node:assert/strict";
import { chromium } from "playwright-core";

let browser;

before(async () => {
    browser = await chromium.launch({
        executablePath: "/usr/bin/chromium",
        args: ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
            "--disable-background-networking", "--disable-component-update", "--disable-sync",
            "--disable-features=WebRtcHideLocalIpsWithMdns",
            "--host-resolver-rules=MAP 0.peerjs.com 127.0.0.1", "--ignore-certificate-errors"]
    });
});

after(() => browser?.close());

async function open(t) {
    const page = await browser.newPage();
    t.after(() => page.close());
    await page.goto("http://127.0.0.1:5000/");
    await page.waitForSelector("#start");
    return page;
}

/** Waits for a log line that starts with the given text and returns it. */
async function logLine(page, start, timeout = 30000) {
    const line = await page.waitForFunction(
        s => [...document.querySelectorAll("#log li")].map(li => li.textContent).find(l => l.startsWith(s)),
        start, { timeout });
    return line.jsonValue();
}

async function start(page, id, server) {
    if (server !== undefined) await page.fill("#server", server);
    await page.fill("#peer-id", id ?? "");
    await page.click("#start");
    await logLine(page, `started: ${id ?? ""}`);
    return page.textContent("#id");
}

async function connect(page, remote, button = "#connect") {
    await page.fill("#remote", remote);
    await page.click(button);
    await logLine(page, "connected: ");
}

/** Starts two pages with these ids on the local server and connects the first to the second. */
async function connected(t, from, to, button) {
    const [sender, receiver] = [await open(t), await open(t)];
    await start(sender, from);
    await start(receiver, to);
    await connect(sender, to, button);
    return [sender, receiver];
}

async function send(page, text, button = "#send") {
    await page.fill("#text", text);
    await page.click(button);
}

test("starts with a chosen id on a chosen server, and again with another id", async t => {
    const [page, other] = [await open(t), await open(t)];
    assert.equal(await start(page, "alice"), "alice");
    assert.equal(await start(page, "alice2"), "alice2");
    await start(other, "henry");
    await connect(other, "alice2");
    await send(other, "again");
    await logLine(other, "reply: AGAIN");
});

test("starts on the default server, also when Connect comes first or a start timed out", async t => {
    const [page, other] = [await open(t), await open(t)];
    await page.fill("#server", "http://127.0.0.1:9999/");
    await page.click("#start");
    assert.equal(await logLine(page, "TimeoutException", 90000), "TimeoutException: timeout 60000 milliseconds");
    const id = await start(page, null, "");
    assert.match(id, /^[0-9a-f-]{36}$/);
    await connect(other, id);
    await send(other, "first");
    await logLine(other, "reply: FIRST");
});

test("request/response: replies come back upper-cased, a remote failure as PeerJsDistantException", async t => {
    const [sender] = await connected(t, "bob", "carol");
    await send(sender, "hello");
    assert.equal(await logLine(sender, "reply: "), "reply: HELLO");
    await send(sender, "world");
    await logLine(sender, "reply: WORLD");
    await send(sender, "");
    assert.match(await logLine(sender, "PeerJsDistantException"), /other peer side/);
    // Two requests in flight at once on the one connexion each get their own reply.
    await sender.evaluate(() => ["one", "two"].forEach(text => {
        const input = document.getElementById("text");
        input.value = text;
        input.dispatchEvent(new Event("change", { bubbles: true }));
        document.getElementById("send").click();
    }));
    await logLine(sender, "reply: ONE");
    await logLine(sender, "reply: TWO");
});

test("one-way: the text shows up on the receiving page", async t => {
    const [sender, receiver] = await connected(t, "dave", "erin", "#connect-oneway");
    await send(sender, "psst", "#send-oneway");
    await logLine(sender, "sent: psst");
    await logLine(receiver, "received: psst");
});

test("close: the connexion is gone after Close", async t => {
    const [sender] = await connected(t, "frank", "grace");
    const connexion = await sender.textContent("#connexion");
    const warnings = [];
    sender.on("console", message => message.type() === "warning" && warnings.push(message.text()));
    await sender.click("#close");
    await logLine(sender, "closed: ");
    await send(sender, "late");
    assert.equal(await logLine(sender, "KeyNotFoundException"), `KeyNotFoundException: connexion ${connexion} not found`);
    assert.deepEqual(warnings.filter(w => w.includes("PeerJsService")), []);
});
