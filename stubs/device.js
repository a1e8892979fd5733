// Stand-in Modbus device for trying ModbusTool: answers FC01–FC04 over Modbus TCP or RTU from
// the register map in registers.json, read anew on each request, so values can be edited while
// the program polls. An address outside the map answers Modbus exception 02.
//   node device.js tcp [port] [map]
//   node device.js rtu <serial path> [map]
"use strict";
const fs = require("fs");
const path = require("path");
const { ServerTCP, ServerSerial } = require("modbus-serial");

const [mode, where, mapArg] = process.argv.slice(2);
const mapPath = mapArg || path.join(__dirname, "registers.json");

function table(name) {
    return function(address) {
        const values = JSON.parse(fs.readFileSync(mapPath, "utf8"))[name] || [];
        if (address >= values.length) throw { modbusErrorCode: 0x02, msg: "Illegal data address" };
        return values[address];
    };
}

const vector = {
    getCoil: table("coils"),
    getDiscreteInput: table("discreteInputs"),
    getHoldingRegister: table("holdingRegisters"),
    getInputRegister: table("inputRegisters")
};

let server;
if (mode === "tcp") {
    const port = Number(where || 1502);
    server = new ServerTCP(vector, { host: "127.0.0.1", port: port });
    server.on("initialized", () => console.log("Modbus TCP device on 127.0.0.1:" + port + ", map " + mapPath));
} else if (mode === "rtu" && where) {
    server = new ServerSerial(vector, { path: where, baudRate: 9600 });
    server.on("initialized", () => console.log("Modbus RTU device on " + where + ", map " + mapPath));
} else {
    console.error("usage: node device.js tcp [port] [map] | rtu <serial path> [map]");
    process.exit(2);
}
server.on("socketError", (err) => console.error(err.message));
server.on("serverError", (err) => { console.error(err.message); process.exit(1); });
