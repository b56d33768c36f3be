// Copies the front-end packages from node_modules into src/wwwroot/lib (ignored by git), and bundles
// qrcode, which ships no browser build, into one script that sets window.QRCode.
import { cpSync, mkdirSync } from 'node:fs';
import { build } from 'esbuild';

const lib = 'src/wwwroot/lib';
const copy = {
  'bootstrap/dist/css/bootstrap.min.css': 'bootstrap/bootstrap.min.css',
  'bootstrap/dist/js/bootstrap.bundle.min.js': 'bootstrap/bootstrap.bundle.min.js',
  'bootstrap-icons/font': 'bootstrap-icons',
  'fabric/dist/index.min.js': 'fabric/fabric.min.js',
  'jsbarcode/dist/JsBarcode.all.min.js': 'jsbarcode/JsBarcode.all.min.js',
  'jsuites/dist/jsuites.js': 'jsuites/jsuites.js',
  'jsuites/dist/jsuites.css': 'jsuites/jsuites.css',
  'jspreadsheet-ce/dist/index.js': 'jspreadsheet-ce/jspreadsheet.js',
  'jspreadsheet-ce/dist/jspreadsheet.css': 'jspreadsheet-ce/jspreadsheet.css',
};
for (const [from, to] of Object.entries(copy)) {
  mkdirSync(`${lib}/${to}`.replace(/\/[^/]*\.[a-z]+$/, ''), { recursive: true });
  cpSync(`node_modules/${from}`, `${lib}/${to}`, { recursive: true });
}
await build({
  entryPoints: ['node_modules/qrcode/lib/browser.js'],
  bundle: true,
  format: 'iife',
  globalName: 'QRCode',
  minify: true,
  outfile: `${lib}/qrcode/qrcode.min.js`,
});
